using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Timers;

namespace NetworkAPI
{
    /// <summary>
    /// Class that represents Appliance Control application. This class can be used by other applications and 
    /// by Appliance_Command_App.exe to control the appliance (Source, StreamingServers, etc.)
    /// </summary>
    public partial class ApplianceControllerInstance
    {
        #region Source methods

        // Gets the extended type of an application source.
        public ExtendedType GetSourceExtendedType(string sourceName)
        {
            // GetSourceSettings reads the cached settings; only Application sources carry the
            // extended type in client data.
            Appliance.SourceSettings ss;
            GetSourceSettings(sourceName, out ss);

            if (ss.Type == Appliance.SourceSettings.SourceType.Application)
            {
                string extendedType;
                Appliance.Source source;

                appliance.GetSource(sourceName, out source);

                if (source != null)
                {
                    source.GetClientData(ClientName, SourceExtendedTypeLabel, out extendedType);

                    ExtendedType parsedType;
                    // A missing or unparsable client data value falls through to Undefined, as
                    // does any non-Application source.
                    if (Enum.TryParse(extendedType, out parsedType))
                    {
                        return parsedType;
                    }
                }
            }

            return ExtendedType.Undefined;
        }

        // Changes the source settings of this source with the specified name. 
        public Appliance.CommandStatus SetSourceSettings(string sourceName, Appliance.SourceSettings settings, bool skipPassphrase = false)
        {
            var status = Appliance.CommandStatus.UnknownError;

            lock (sourceCache)
            {
                string passphrase = null;
                if (skipPassphrase)
                {
                    // Throws KeyNotFoundException if the source is not in the cache yet; the old
                    // passphrase is read before the entry is replaced so it can be carried over.
                    passphrase = sourceCache[sourceName].Passphrase;

                    // if skiping passphrase - Reconstruct with pervious pass, in case nothing new to change
                    sourceCache[sourceName] = new Appliance.SourceSettings(settings) { Passphrase = passphrase };

                }
                else
                {
                    sourceCache[sourceName] = new Appliance.SourceSettings(settings);
                }
            }

            // Copy setting only for runtime use here as it contains all informsation that need to be applied on appliance
            Appliance.SourceSettings ss = new Appliance.SourceSettings(settings);
            Appliance.Source source;
            status = appliance.GetSource(sourceName, out source);
            // The cache is updated before the appliance call and is not rolled back when the call
            // fails, so a failed status leaves the cache ahead of the appliance.
            if (status == Appliance.CommandStatus.OK && source != null)
            {
                if (skipPassphrase)
                {
                    // Null passphrase on the outgoing copy, so the appliance keeps its current
                    // passphrase.
                    ss.Passphrase = null;
                }
                status = source.SetSource(ss);
            }

            return status;
        }

        public void TogglSourceTourPlayPause(string sourceName)
        {
            VirtualSource virtualSource;
            GetVirtualSource(sourceName, out virtualSource);
            if (virtualSource != null)
            {
                foreach (string tourSourceName in virtualSource.Sources)
                    ToggleSourcePlayPause(tourSourceName);
            }
        }

        public void ToggleSourcePlayPause(string sourceName)
        {
            // get the source state from the source cache
            Appliance.SourceSettings ss;
            GetSourceSettings(sourceName, out ss);

            // toggle between playing and paused states
            if (ss.State == Appliance.SourceSettings.StreamState.Playing)
            {
                ss.State = Appliance.SourceSettings.StreamState.Paused;

                // skipPassphrase is true so the stored passphrase is kept in the cache and none is
                // sent to the appliance with the state change.
                SetSourceSettings(sourceName, ss, true);
            }
            else
            {   // paused or stopped: play
                ss.State = Appliance.SourceSettings.StreamState.Playing;

                SetSourceSettings(sourceName, ss, true);
            }
        }

        private void SetGPUDecodeForIPSource()
        {
            if (Appliance.CommandStatus.OK == Capabilities.IsSupported(Appliance.Capability.Source_IPSource_GpuDecode))
            {
                string[] ipxNames;
                // Index-based loop with ElementAt keeps the same entries while SetSourceSettings
                // assigns a new value under an existing key; each ElementAt walks the dictionary,
                // so the loop is quadratic in the cache size.
                for(int i = 0; i < sourceCache.Count; i++)
                {
                    var entry = sourceCache.ElementAt(i);
                    if (entry.Value.Type == Appliance.SourceSettings.SourceType.IPSource && !entry.Value.IsDecodeUsingGpu)
                    {
                        // Only when no IPX device list comes back is GPU decode switched on for
                        // the IP source.
                        GetIPXDevices(out ipxNames);
                        if (ipxNames == null)
                        {
                            // The flag is set on the cached object before SetSourceSettings copies
                            // it, so the cache shows the change even if the appliance call fails.
                            entry.Value.IsDecodeUsingGpu = true;
                            SetSourceSettings(entry.Key, entry.Value, true);
                        }
                    }
                }
            }
        }
        #endregion

        #region Source events

        // Deletes a source.
        public virtual void DeleteSource(string sourceName)
        {
            using (new NetworkActivity(this))
            {
                // if the sourceName is a virtual source
                if (this.IsSourceVirtual(sourceName))
                {
                    // delete the virtual source entry
                    int index = VirtualSources.Items.FindIndex(item => item.Name == sourceName);
                    VirtualSources.Items.RemoveAt(index);

                    // save the virtual source xml file
                    SaveVirtualSources(VirtualSources);

                    // remove the source from the sourceCache
                    var cache = SourceCache;
                    cache.Remove(sourceName);
                    SourceCache = cache;

                    // get the Layout
                    string[] layoutNames;
                    this.appliance.GetLayouts(out layoutNames);

                    // for each of the Layouts
                    foreach (string layoutName in layoutNames)
                    {
                        // get the Layout
                        Appliance.Layout layout;
                        this.appliance.GetLayout(layoutName, out layout);

                        // get the number of windows
                        int numberOfWindows;
                        layout.GetNumberOfWindows(out numberOfWindows);

                        // for each of the windows
                        for (int i = 0; i < numberOfWindows; i++)
                        {
                            // get the Source Touring client data
                            string data;
                            // A window whose Source Touring client data names the deleted tour has
                            // its schedule, tour tag and source cleared so it does not point at a
                            // source that no longer exists.
                            if (layout.GetWindowClientData(i, ClientName, SourceTouring, out data) == Appliance.CommandStatus.OK &&
                                data == sourceName)
                            {
                                layout.DeleteAllWindowScheduleItems(i);
                                layout.SetWindowClientData(i, ClientName, SourceTouring, string.Empty, false);
                                layout.SetWindow(i, string.Empty);
                            }
                        }
                    }

                    // update the layout
                    ThreadPool.QueueUserWorkItem((param) => { lock (lockObject) { UpdateLayout(); } });
                }
                else
                {   // remove the source from the appliance and from the sourceCache
                    // Appliance deletion, the window check and cache removal all run under the
                    // cache lock so readers do not see the cache and the appliance disagree
                    // halfway.
                    lock (sourceCache)
                    {
                        appliance.DeleteSource(sourceName);
                        UpdateAudioTracksOnSourceDeletion(sourceName);
                        
                        // checks all stream windows if they contain source (if not it wont update)
                        foreach (Appliance.StreamingWindow streamingWindow in windows)
                        {
                            // One matching window is enough to refresh the layout; the loop stops
                            // at the first match.
                            if (streamingWindow.Source.Equals(sourceName, StringComparison.CurrentCultureIgnoreCase))
                            {
                                UpdateLayout();
                                break;
                            }
                        }

                        sourceCache.Remove(sourceName);
                    }

                    // update the virtual sources that contain the removed source
                    foreach (VirtualSource vSource in VirtualSources.Items.ToList())
                    {
                        // Every occurrence of the deleted name is removed from each tour; tours
                        // with nothing removed are not updated.
                        if (vSource.Sources.RemoveAll(item => item == sourceName) > 0)
                        {
                            UpdateVirtualSource(vSource);
                        }
                    }
                }

                // save the virtual source xml file
                SaveVirtualSources(VirtualSources);

                RaiseSourceListChanged(new EventArgs());
            }
        }

        // Creates a source.
        public virtual void CreateSource(string sourceName, Appliance.SourceSettings.SourceType sourceType)
        {
            Appliance.CommandStatus status = appliance.CreateSource(sourceName, sourceType);

            if (status == Appliance.CommandStatus.OK)
            {
                // Reads source settings from appliance and stores in cache.
                Appliance.SourceSettings settings;
                // Settings are read back from the appliance so the cache holds its defaults rather
                // than local guesses.
                appliance.GetSettings(sourceName, out settings);
                sourceCache[sourceName] = settings;

                // if new HTML source created, include width and height from screen resolution
                if (sourceType == Appliance.SourceSettings.SourceType.HTML)
                {
                    Size size;
                    int refreshRate;
                    // Only the mode size is used; the refresh rate is read and discarded.
                    appliance.GetMode(out size, out refreshRate);

                    sourceCache[sourceName].Width = size.Width;
                    sourceCache[sourceName].Height = size.Height;

                     // Passphrase skipped: the entry came straight from the appliance, so there is
                     // no new passphrase to send.
                     SetSourceSettings(sourceName, sourceCache[sourceName], true);
                }

                RaiseSourceListChanged(new EventArgs());
            }
        }

        // Raises source list changed event.
        protected virtual void RaiseSourceListChanged(EventArgs args)
        {
            // Copying the delegate to a local first means a handler removed on another thread
            // between the null check and the call cannot cause a null reference.
            EventHandler sourceListChanged = SourceListChanged;
            if (sourceListChanged != null)
            {
                sourceListChanged(this, args);
            }
        }

        /// <summary>
        /// Gets the list of Appliance sources 
        /// </summary>
        protected virtual void GetAdjustedSourceList(out string[] applianceSources)
        {
            string[] appSources;
            appliance.GetSources(out appSources);

            // if the appliance supports client data and the base scheduler, look for a virtual source xml file
            if (Capabilities.IsSupported(Appliance.Capability.ControllerClientData) == Appliance.CommandStatus.OK &&
                Capabilities.IsSupported_Base_Scheduler == Appliance.CommandStatus.OK)
            {
                // update the list with the virtual sources
                VirtualSourceList virtualSources;
                GetVirtualSources(out virtualSources);

                VirtualSources = virtualSources;

                List<string> allSources = new List<string>();

                // add the appliance sources
                if (appSources != null)
                    allSources.AddRange(appSources);

                // add the virtual sources
                allSources.AddRange(virtualSources.Items.ToStringArray());

                // sort all sources
                allSources.Sort();

                // insert "<No Source>"
                allSources.Insert(0, NoSource);

                applianceSources = allSources.ToArray();
            }
            else
                applianceSources = appSources;
        }


        /// <summary>
        /// Gets settings for all Appliance sources. 
        /// </summary>
        protected Appliance.CommandStatus GetAllSourcesSettings(ref Dictionary<string, Appliance.SourceSettings> sourceCache)
        {
            // Clearing the caller's dictionary keeps its identity, so other holders of the same
            // reference see the refreshed contents.
            sourceCache.Clear();

            // read source settings from the appliance
            Dictionary<string, Appliance.SourceSettings> newCache = null;

            // This command also retrieves the width and height for both Appliance sources 
            Appliance.CommandStatus status = appliance.GetAllSourcesSettings(out newCache);
            // "<No Source>"
            sourceCache[NoSource] = new Appliance.SourceSettings();
            sourceCache[NoSource].Active = false;

            // Add throws if the appliance returns a key equal to NoSource; newCache is also used
            // without a null check when the appliance call fails.
            foreach (var entry in newCache)
            {
                sourceCache.Add(entry.Key, entry.Value);
            }

            if (Capabilities.IsSupported(Appliance.Capability.ControllerClientData) == Appliance.CommandStatus.OK &&
                Capabilities.IsSupported_Base_Scheduler == Appliance.CommandStatus.OK)
            {   // Reads the virtual sources and adds them to sourceCache 

                VirtualSourceList virtualSources;
                GetVirtualSources(out virtualSources);

                VirtualSources = virtualSources;

                // add virtual sources to the cache
                foreach (VirtualSource virtualSource in virtualSources.Items)
                {
                    // Virtual sources get empty settings; their type and size are filled in by the
                    // loop below.
                    sourceCache[virtualSource.Name] = new Appliance.SourceSettings();                    
                }
            }

            lock (sourceCache)
            {
                // find width and height for virtual sources
                bool isMultiTrackUiCapable = (Appliance.CommandStatus.OK == Capabilities.IsSupported(Appliance.Capability.AudioTracks_Multiple_Outputs));
                foreach (var pair in sourceCache)
                {
                    // get source
                    Appliance.Source source = new Appliance.Source(appliance, pair.Key);

                    // A known size is written to client data; an unknown (zero) size is read back
                    // from client data instead, which is how virtual sources get theirs.
                    if (pair.Value != null && pair.Value.Width != default(int) && pair.Value.Height != default(int))
                    {
                        source.SetClientData(ClientName, SourceWidthName, pair.Value.Width.ToString());
                        source.SetClientData(ClientName, SourceHeightName, pair.Value.Height.ToString());
                    }
                    else
                    {
                        string width = "0", height = "0";
                        if (source.GetClientData(ClientName, SourceWidthName, out width) == Appliance.CommandStatus.OK &&
                            source.GetClientData(ClientName, SourceHeightName, out height) == Appliance.CommandStatus.OK)
                        {
                            // Convert.ToInt32 throws FormatException on non-numeric client data.
                            pair.Value.Width = Convert.ToInt32(width);
                            pair.Value.Height = Convert.ToInt32(height);
                        }
                    }

                    // Sets source audio track to be on/off (1/0)
                    if (pair.Value.Type == default(Appliance.SourceSettings.SourceType) && VirtualSources != null
                        && VirtualSources.Items.Exists(item => item.Name == pair.Key))
                    {
                        pair.Value.Type = Appliance.SourceSettings.SourceType.SourceTouring;
                        if (isMultiTrackUiCapable) // CommandStatus.OK
                        {
                            VirtualSource vSource = VirtualSources.Items.Find(i => i.Name == pair.Key);
                            // A tour has audio if any member that is in the cache is an Input or
                            // IP source; members not cached are skipped.
                            foreach (string s in vSource.Sources)
                            {
                                // only need to check if one of the sources in the virtual source has audio
                                if (sourceCache.ContainsKey(s))
                                {
                                    Appliance.SourceSettings memberSettings = sourceCache[s];
                                    if (memberSettings.Type == Appliance.SourceSettings.SourceType.Input ||
                                       memberSettings.Type == Appliance.SourceSettings.SourceType.IPSource)
                                    {
                                        pair.Value.AudioTrack = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }

                }//end oif foreach (var pair in sourceCache)
            }//end of if lock (sourceCache)

            return status;
        }

        /// <summary>
        /// Gets settings for all Appliance sources. 
        /// </summary>
        protected void GetSourcesSettings(ref Dictionary<string, Appliance.SourceSettings> sourceCache, string[] sourceNames)
        {
            GetSourcesSettings(ref sourceCache, sourceNames, null);
        }

        /// <summary>
        /// Gets settings for all Appliance sources. 
        /// </summary>
        protected virtual void GetSourcesSettings(ref Dictionary<string, Appliance.SourceSettings> sourceCache, string[] sourceNames, Action action)
        {
            // Same reset as GetAllSourcesSettings, but settings are fetched one source at a time.
            sourceCache.Clear();

            // "<No Source>"
            sourceCache[NoSource] = new Appliance.SourceSettings();
            sourceCache[NoSource].Active = false;

            // This command also retrieves the width and height for both Appliance sources 
            Appliance.SourceSettings ss;
            foreach (var sourceName in sourceNames)
            {
                appliance.GetSettings(sourceName, out ss);
                sourceCache[sourceName] = ss;
                if (action != null)
                {
                    // The callback runs once per source read, for example to report progress.
                    action();
                }
            }

            // find width and height for virtual sources
            lock (sourceCache)
            {
                bool isMultiTrackUiCapable = (Appliance.CommandStatus.OK == Capabilities.IsSupported(Appliance.Capability.AudioTracks_Multiple_Outputs));
                foreach (var pair in sourceCache)
                {
                    // get source
                    Appliance.Source source = new Appliance.Source(appliance, pair.Key);

                    // Same size sync as in GetAllSourcesSettings: known sizes are stored to client
                    // data, zero sizes are recovered from it.
                    if (pair.Value != null && pair.Value.Width != default(int) && pair.Value.Height != default(int))
                    {
                        source.SetClientData(ClientName, SourceWidthName, pair.Value.Width.ToString());
                        source.SetClientData(ClientName, SourceHeightName, pair.Value.Height.ToString());
                    }
                    else
                    {
                        string width = "0", height = "0";
                        if (source.GetClientData(ClientName, SourceWidthName, out width) == Appliance.CommandStatus.OK &&
                            source.GetClientData(ClientName, SourceHeightName, out height) == Appliance.CommandStatus.OK)
                        {
                            pair.Value.Width = Convert.ToInt32(width);
                            pair.Value.Height = Convert.ToInt32(height);
                        }
                    }

                    // Sets source audio track to be on/off (1/0)
                    if (pair.Value.Type == default(Appliance.SourceSettings.SourceType) && VirtualSources != null
                        && VirtualSources.Items.Exists(item => item.Name == pair.Key))
                    {
                        pair.Value.Type = Appliance.SourceSettings.SourceType.SourceTouring;
                        if (isMultiTrackUiCapable) // CommandStatus.OK
                        {
                            VirtualSource vSource = VirtualSources.Items.Find(i => i.Name == pair.Key);
                            foreach (string s in vSource.Sources)
                            {
                                // only need to check if one of the sources in the virtual source has audio
                                if (sourceCache.ContainsKey(s))
                                {
                                    Appliance.SourceSettings memberSettings = sourceCache[s];
                                    if (memberSettings.Type == Appliance.SourceSettings.SourceType.Input || memberSettings.Type == Appliance.SourceSettings.SourceType.IPSource)
                                    {
                                        pair.Value.AudioTrack = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }

                }//end oif foreach (var pair in sourceCache)
            }//end of if lock (sourceCache)
        }
        #endregion

        #region Streaming Server methods
        public Dictionary<string, Appliance.StreamingServerSettings> StreamingServerCache
        {
            get
            {
                return streamingServerCache;
            }
            set
            {
                streamingServerCache = value;
                // Replacing the whole cache raises the list-changed event; changing entries in
                // place does not.
                RaiseStreamingServerListChanged(new EventArgs());
            }
        }

        /// <summary>
        /// Creates a new streaming server.
        /// </summary>
        public virtual Appliance.CommandStatus CreateStreamingServer(string streamingServerName, string encoderName, Appliance.StreamingServerSettings.StreamingServerType type)
        {
            Appliance.CommandStatus status = this.Appliance.CreateStreamingServer(streamingServerName, encoderName, type);

            if (status == Appliance.CommandStatus.OK)
            {
                // Reads StreamingServer settings from appliance and stores in cache.
                Appliance.StreamingServerSettings settings = null;
                status = this.Appliance.GetStreamingServerSettings(streamingServerName, out settings);
                if (status == Appliance.CommandStatus.OK)
                {
                    streamingServerCache[streamingServerName] = settings;
                    RaiseStreamingServerListChanged(new EventArgs());
                }
            }

            return status;
        }


        /// <summary>
        /// Renames streaming server.
        /// </summary>
        public virtual Appliance.CommandStatus RenameStreamingServer(string originalStreamingServerName, string newStreamingServerName)
        {
            Appliance.StreamingServer streamingServer = null;
            Appliance.CommandStatus status = appliance.GetStreamingServer(originalStreamingServerName, out streamingServer);
            if (status == Appliance.CommandStatus.OK && streamingServer != null)
            {
                status = streamingServer.Rename(newStreamingServerName);
                if (status == Appliance.CommandStatus.OK)
                {
                    // The same settings object moves to the new key and is renamed, then the old
                    // key is removed; a missing old key throws KeyNotFoundException after the
                    // appliance rename has already succeeded.
                    streamingServerCache[newStreamingServerName] = streamingServerCache[originalStreamingServerName];
                    streamingServerCache[newStreamingServerName].StreamingServerName = newStreamingServerName;
                    streamingServerCache.Remove(originalStreamingServerName);
                    RaiseStreamingServerListChanged(new EventArgs());
                }
            }

            return status;
        }


        /// <summary>
        /// Deletes streaming server.
        /// </summary>
        public virtual Appliance.CommandStatus DeleteStreamingServer(string streamingServerName)
        {
            using (new NetworkActivity(this))
            {
                Appliance.CommandStatus status = Appliance.CommandStatus.UnknownError;

                // The appliance delete runs inside the cache lock so the cache entry goes only
                // after the delete succeeds.
                lock (streamingServerCache)
                {
                    status = this.Appliance.DeleteStreamingServer(streamingServerName);
                    if (status == Appliance.CommandStatus.OK)
                    {
                        streamingServerCache.Remove(streamingServerName);
                        RaiseStreamingServerListChanged(new EventArgs());
                    }
                }

                return status;
            }
        }
        /// <summary>
        /// Gets streaming server named streamingServerName
        /// </summary>
        public void GetStreamingServerSettings(string streamingServerName, out Appliance.StreamingServerSettings settings)
        {
            lock (streamingServerCache)
            {
                try
                {
                    // A missing name throws inside the try and yields a fresh default settings
                    // object instead of an error; callers always get a copy, never the cached
                    // object.
                    settings = new Appliance.StreamingServerSettings(streamingServerCache[streamingServerName]);
                }
                catch
                {
                    settings = new Appliance.StreamingServerSettings();
                }
            }
        }

        /// <summary>
        /// Gets settings for all appliance streaming servers.
        /// </summary>
        protected Appliance.CommandStatus GetAllStreamingServersSettings(ref Dictionary<string, Appliance.StreamingServerSettings> streamingServerCache)
        {
            streamingServerCache.Clear();

            // Reads streamingserver settings from appliance and stores in streamingservercache  
            Dictionary<string, Appliance.StreamingServerSettings> newCache = null;
            Appliance.CommandStatus status = this.Appliance.GetAllStreamingServersSettings(out newCache);

            streamingServerCache[NoStreamingServer] = new Appliance.StreamingServerSettings();

            // newCache is used without a null check when the appliance call fails.
            foreach (var entry in newCache)
            {
                streamingServerCache.Add(entry.Key, entry.Value);
            }

            return status;
        }

        /// <summary>
        /// Gets settings for all Appliance streaming servers. 
        /// </summary>
        protected virtual void GetStreamingServerSettings(ref Dictionary<string, Appliance.StreamingServerSettings> streamingServerCache, string[] streamingServerNames, Action action)
        {
            streamingServerCache.Clear();

            // "<No Streaming Server>"
            streamingServerCache[NoStreamingServer] = new Appliance.StreamingServerSettings();

            Appliance.StreamingServerSettings settings;
            foreach (var serverName in streamingServerNames)
            {
                appliance.GetStreamingServerSettings(serverName, out settings);
                streamingServerCache[serverName] = settings;
                if (action != null)
                {
                    action();
                }
            }
        }

        /// <summary>
        /// Changes streaming server named streamingServerName to have specified settings
        /// </summary>
        public virtual Appliance.CommandStatus SetStreamingServerSettings(string streamingServerName, Appliance.StreamingServerSettings settings, bool skipPassphrase = false)
        {
            Appliance.CommandStatus status = Appliance.CommandStatus.UnknownError;

            // Copy of the settings to apply on the appliance
            Appliance.StreamingServerSettings settingsToApply = new Appliance.StreamingServerSettings(settings);

            lock (streamingServerCache)
            {
                // keeps a local cache
                streamingServerCache[streamingServerName] = new Appliance.StreamingServerSettings(settings);
            }

            // Get the streaming server
            Appliance.StreamingServer streamingServer;
            status = this.Appliance.GetStreamingServer(streamingServerName, out streamingServer);
            if (status == Appliance.CommandStatus.OK && streamingServer != null)
            {
                // This is used here as because we do not change/use the password when sent up
                if (skipPassphrase) settingsToApply.NewPassphrase = null;
                
                // Now applies change to sever
                status = streamingServer.SetSettings(settingsToApply);
            }

            return status;
        }

        /// <summary>
        /// Toggles streaming server between Active and Inactive states.
        /// </summary>
        public Appliance.CommandStatus ToggleStreamingServerActiveInactive(string streamingServerName)
        {
            Appliance.CommandStatus status = Appliance.CommandStatus.UnknownError;
            Appliance.StreamingServerSettings settings;

            // Retrieves current state of server representing the StreamingServerCache
            // streamingServerCache is not used as it can be out-of-sync
            status = appliance.GetStreamingServerSettings(streamingServerName, out settings);

            if (status == Appliance.CommandStatus.OK)
            {
                // Toggles state
                if (settings.State == Appliance.StreamingServerSettings.StreamingServerState.Stream_Active)
                {
                    status = this.Appliance.StopStreamingServer(streamingServerName);
                }
                else
                {
                    status = this.Appliance.StartStreamingServer(streamingServerName);
                }

                if (status == Appliance.CommandStatus.OK)
                {
                    // Updates StreamingServerCache
                    status = appliance.GetStreamingServerSettings(streamingServerName, out settings);
                    // Only State and URL are copied into the existing cache entry; a missing cache
                    // entry throws here.
                    streamingServerCache[streamingServerName].State = settings.State;
                    streamingServerCache[streamingServerName].URL = settings.URL;

                    RaiseStreamingServerListChanged(new EventArgs());
                }
            }

            return status;
        }

        /// <summary>
        /// Returns a new streaming server name.
        /// </summary>
        public string GetNewStreamingServerName(string baseName)
        {
            // Regular expression to remove existing " (n)" suffix so that it can be generated correctly
            Regex regex = new Regex(" \\(\\d+\\)$");

            // creates a new streaming server name
            string newServerName = regex.Replace(baseName, string.Empty);

            // This loop runs at least once
            StringBuilder builder = new StringBuilder();
            int postfix = 0;
            do
            {
                // Make sure builder is empty
                builder.Clear();

                // set the base name
                builder.Append(newServerName);

                // add suffix if needed
                if (postfix > 0)
                {
                    // The first try uses the bare name; later tries add " (1)", " (2)" and so on,
                    // e.g. with "Cam" and "Cam (1)" taken, "Cam (2)" is returned.
                    builder.Append(" (" + postfix.ToString() + ")");
                }

                postfix++;
            } while (DoesStreamingServerAlreadyExist(builder.ToString()));

            return builder.ToString();
        }

        /// <summary>
        /// Checks if streaming server 'name' already exists.
        /// </summary>
        public bool DoesStreamingServerAlreadyExist(string name)
        {
            // Search streaming servers for the specified name of a streaming server - ignore case
            return !(-1 == Array.FindIndex(StreamingServerNames, streamingServerName => streamingServerName.Equals(name, StringComparison.CurrentCultureIgnoreCase)));
        }

        protected Appliance.CommandStatus GetAllStreamingServersSettings(ref Dictionary<string, Appliance.StreamingServerSettings> streamingServerCache, string[] streamingServerNames)
        {
            return GetAllStreamingServersSettings(ref streamingServerCache, streamingServerNames, null);
        }

        protected virtual Appliance.CommandStatus GetAllStreamingServersSettings(ref Dictionary<string, Appliance.StreamingServerSettings> streamingServerCache, string[] streamingServerNames, Action action)
        {
            Appliance.CommandStatus status = Appliance.CommandStatus.OK;
            streamingServerCache.Clear();

            streamingServerCache[NoStreamingServer] = new Appliance.StreamingServerSettings();

            Appliance.StreamingServerSettings settings;
            foreach (string name in streamingServerNames)
            {
                // The NoStreamingServer placeholder is never fetched from the appliance; it is
                // always added above.
                if (name != NoStreamingServer)
                {
                    // Retrieve the StreamingServerSettings
                    Appliance.CommandStatus commandStatus = this.Appliance.GetStreamingServerSettings(name, out settings);

                    if (commandStatus != Appliance.CommandStatus.OK)
                    {
                        // Save off the Appliance.CommandStatus so the StreamingServers not properly
                        // added to the cache can be detected and handled.
                        status = commandStatus;
                    }
                    // If receiving data from Appliance, the settings has been obtained
                    // successfully.  Insert the server in the cache
                    else
                    {
                        streamingServerCache[name] = settings;
                        if (action != null) 
                            action();
                    }
                }
            }

            return status;
        }

        protected virtual Appliance.CommandStatus GetAdjustedStreamingServerList(out string[] applianceStreamingServers)
        {
            string[] appStreamingServerNames = null;

            Appliance.CommandStatus status = this.appliance.GetStreamingServerNames(out appStreamingServerNames);

            // NotFound is treated as an empty list, so the result still holds NoStreamingServer;
            // other failures return the raw appliance names.
            if (status == Appliance.CommandStatus.OK ||
                status == Appliance.CommandStatus.NotFound)
            {
                List<string> allStreamingServerNames = new List<string>();

                // Copy any streaming servers if they were received
                if (appStreamingServerNames != null)
                    allStreamingServerNames.AddRange(appStreamingServerNames);

                // Sort the streaming servers
                allStreamingServerNames.Sort();

                // Set "No StreamingServer" at top of the list
                allStreamingServerNames.Insert(0, NoStreamingServer);
                
                applianceStreamingServers = allStreamingServerNames.ToArray();
            }
            else
                applianceStreamingServers = appStreamingServerNames;

            return status;
        }

        protected virtual void RaiseStreamingServerListChanged(EventArgs args)
        {
            EventHandler streamingServerListChanged = StreamingServerListChanged;
            if (streamingServerListChanged != null)
            {
                streamingServerListChanged(this, args);
            }
        }

        public VirtualSourceList VirtualSources { get; set; }
        #endregion
    }
}
