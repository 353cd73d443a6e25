/*
 * Keeps a connection to one appliance and a local copy of its state: the wall geometry, the
 * streaming window list, the layout names, and dictionaries of source, encoder, audio, recording
 * and server settings keyed by name. Init must run first. It connects, asking again for a password
 * while the one given is rejected, then starts or checks the appliance and its package version. It
 * then reads the API level, capabilities, display mode, monitor rectangles and total size, and
 * fills each cache whose capability is supported, raising the matching change events. Later calls
 * such as RenameSource, the window queries and the filtering accessors use the appliance, layout
 * and window fields that this sequence sets.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace NetworkAPI
{
    public partial class ApplianceControllerInstance
    {
        /// <summary>
        /// Returned by WindowIndexFromPoint when no window contains the point; GetWindowZ treats it
        /// as out of range and answers -1.
        /// </summary>
        public const int InvalidWindowIndex = -1;
        public const int MinimumSize = 100;

        protected const int SnapThreshold = 50;

        protected const string MarqueeName = "Marquee";
        /// <summary>
        /// Together with SourceTouring, this forms the key under which a window's tour name is
        /// stored as client data; GetWindowSource reads it and RenameSource rewrites it, both using
        /// this pair.
        /// </summary>
        protected const string ClientName = "com.matrox";
        protected const string AudioTrackName = "AudioTrack";
        protected const string AudioTrackDefault = "AudioTrackDefault";
        protected const string AudioCollectionName = "AudioCollection";
        protected const string SourceTouring = "sourcetouring";

        // Default role used to identify wall when it is not actually Distributed Wall
        private const string DefaultApplianceRole = "Default";
        // "Primary role" used to identify the distributed wall appliance on which the controller is running on
        private const string PrimaryApplianceRole = "Primary";
        // Mura appliance type
        private const string MuraApplianceType = "Mura";

        // Minimum Window size
        private const int MinWindowSize = 10;

        public const string MCAudioEncoderNamePrefix = "MCEA_";

        // Source extra properties
        // Label is needed to distinguish between extended and non extended sources when they have the same name
        protected const string SourceExtendedTypeLabel = "ExtendedType";
        private const string SourceWidthName = "LastKnownWidth";
        private const string SourceHeightName = "LastKnownHeight";

        public const string MCAudioTrackNamePrefix = "MCA_";

        public const string SourceTourName = "sourcetouring"; // must be lowercase

        private const string VirtualSourcesName = "VirtualSources";

        /// <summary>
        /// Stays 0 until Init reads it from the appliance with GetAPILevel.
        /// </summary>
        private int apiLevel = 0;
        /// <summary>
        /// Null until the first Init, which the Address and Port getters check for; each Init
        /// replaces it, after disconnecting the previous appliance if it was connected.
        /// </summary>
        private Appliance appliance = null;
        /// <summary>
        /// Indexed by window index; its ZOrderedList and ListLock are used by WindowIndexFromPoint
        /// for hit-testing.
        /// </summary>
        private StreamingWindowList windows = new StreamingWindowList();
        /// <summary>
        /// Serializes the UpdateLayout calls that RenameSource queues on the thread pool, so two of
        /// them never run at the same time.
        /// </summary>
        private object lockObject = new object();

        private Appliance.TextOverlay marqueedata = new Appliance.TextOverlay();
        /// <summary>
        /// Filled by GetMonitorPositions during Init and null before that.
        /// </summary>
        protected List<Rectangle> monitorRects;

        /// <summary>
        /// The four gap and overlap values are derived in Init from the total wall size, the output
        /// grid and the per-output mode; a negative gap is stored as an overlap of half its size,
        /// with the gap set to 0.
        /// </summary>
        private int averageColumnGap = 0;
        private int averageRowGap = 0;
        private int averageColumnOverlap = 0;
        private int averageRowOverlap = 0;

        /// <summary>
        /// Names from GetLayouts in Init; Init also uses its state before the refresh to decide
        /// whether to raise LayoutListChanged.
        /// </summary>
        private string[] layouts;
        private Appliance.Layout layout;

        /// <summary>
        /// Filled by GetAllAudioEncodersSettings in Init only when the Audio capability is
        /// supported; AudioEncoderNames returns its keys.
        /// </summary>
        protected Dictionary<string, Appliance.AudioEncoderSettings> audioEncoderCache = new Dictionary<string, Appliance.AudioEncoderSettings>();
        private Dictionary<string, Appliance.AudioTrackSettings> audioTrackCache = new Dictionary<string, Appliance.AudioTrackSettings>();
        private Dictionary<int, string> audioOutputCache = new Dictionary<int, string>();
        protected Dictionary<int, string> audioTrackNames = new Dictionary<int, string>();

        /// <summary>
        /// The encoder, recording, RTSP server and streaming server caches are each refilled by ref
        /// in Init only when their capability reports Success; otherwise they are left untouched.
        /// </summary>
        protected Dictionary<string, Appliance.EncoderSettings> encoderCache = new Dictionary<string, Appliance.EncoderSettings>();
        /// <summary>
        /// The layout chosen by the controller; activeLayoutName holds NoLayout when that layout is
        /// not the one currently running on the appliance.
        /// </summary>
        private string layoutName = string.Empty;
        private string activeLayoutName = string.Empty;
        private Dictionary<string, Appliance.RecordingSettings> recordingCache = new Dictionary<string, Appliance.RecordingSettings>();
        private Dictionary<string, Appliance.RtspServerSettings> rtspServerCache = new Dictionary<string, Appliance.RtspServerSettings>();
        /// <summary>
        /// Receives the appliance and loads its saved schedules once Init has connected and started
        /// it.
        /// </summary>
        private ScheduleManager scheduleManager = new ScheduleManager();
        private Dictionary<string, Appliance.SourceSettings> sourceCache = new Dictionary<string, Appliance.SourceSettings>();
        private Dictionary<string, Appliance.StreamingServerSettings> streamingServerCache = new Dictionary<string, Appliance.StreamingServerSettings>();

        public event EventHandler<MarqueeFontEventArgs> MarqueeFontSizeRequired;

        public Appliance.NetworkAPICapabilities Capabilities { get; private set; }

        public string ChromeOrEdgeProfilesRootPath { get; private set; }

        /// <summary>
        /// The list of windows.
        /// </summary>
        public StreamingWindowList WindowList
        {
            get { return windows; }
        }

        /// <summary>
        /// Returns our Appliance's IP Address or Hostname
        /// </summary>
        public string Address
        {
            get
            {
                // Gives an empty string rather than null when there is no appliance yet or it has
                // no address.
                if (appliance == null || appliance.Address == null)
                    return string.Empty;
                else
                    return Appliance.Address;
            }
        }

        /// <summary>
        /// Returns the port number that the Appliance Controller is using
        /// </summary>
        public int Port
        {
            get
            {
                // 0 stands for "no appliance" until Init has assigned one.
                if (appliance == null)
                    return 0;
                else
                    return Appliance.Port;
            }
        }

        /// <summary>
        /// Returns the connection type used by appliance controller
        /// </summary>
        public Appliance.ConnectionType ConnectionType
        {
            get
            {
                return Appliance.ConnectType;
            }
        }

        /// <summary>
        /// Returns wether our appliance is connected or not
        /// </summary>
        public bool IsConnected
        {
            // IsConnected, IsReady and IsStarted all give false, rather than throwing, before any
            // appliance is assigned.
            get { return (Appliance != null && Appliance.IsConnected); }
        }

        /// <summary>
        /// Returns wether our appliance is connected and ready or not
        /// </summary>
        public bool IsReady
        {
            get { return (Appliance != null && Appliance.IsReady); }
        }

        /// <summary>
        /// Returns wether the user accepted to warning message before starting without background or not.
        /// </summary>
        public bool WarningAcceptedStartNoBackground { get; set; }

        /// <summary>
        /// To know when the client is done initializing.
        /// </summary>
        public bool IsInitialized { get; protected set; }
        /// <summary>
        /// Returns wether our appliance is started or not
        /// </summary>
        public bool IsStarted
        {
            get { return (Appliance != null && Appliance.IsStarted); }
        }
        /// <summary>
        /// Function to retreive the current API level.
        /// </summary>
        public int APILevel
        {
            get
            {
                return apiLevel;
            }
        }

        /// <summary>
        /// Function to retreive the number of windows.
        /// </summary>
        public int WindowsCount
        {
            get
            {
                return windows.Count;
            }
        }
        /// <summary>
        /// The loaded layout is modified or not.
        /// </summary>
        public bool IsCurrent
        {
            get
            {
                // Gives false without any network call when not connected; otherwise it asks the
                // appliance for its current layout and compares it case-insensitively with
                // layoutName, so "Scene1" and "scene1" count as current.
                if (appliance == null || appliance.IsConnected == false)
                    return false;

                string retLayoutPath;
                using (new NetworkActivity(this))
                {
                    appliance.GetCurrentLayout(out retLayoutPath);
                }
                return retLayoutPath.Equals(layoutName, StringComparison.InvariantCultureIgnoreCase);
            }
            set
            {
                // The setter only updates the local active name, copying layoutName when true and
                // NoLayout when false; it sends nothing to the appliance.
                if (value)
                    ActiveLayoutName = layoutName;
                else
                    ActiveLayoutName = NoLayout;
            }
        }

        /// <summary>
        /// Wether the controller is a Linux rather than a Windows Appliance
        /// </summary>
        public bool IsLinuxController
        {
            // Each read sends a Dir request for the root; the result is true if Dir is not
            // supported, or if the listing contains the marker entry held in
            // uniqueLinuxProjectDir.
            get
            {
                string[] results;
                string uniqueLinuxProjectDir = "<lib>";
                Appliance.CommandStatus status = Dir("/", out results);

                // Second test takes care of any Linux appliance with rewritten API that would 
                // support Dir in the future
                return status == Appliance.CommandStatus.NotSupported || (results != null && Array.IndexOf(results, uniqueLinuxProjectDir) > -1);
            }
        }

        /// <summary>
        /// Returns our appliance desktop resolution
        /// </summary>
        public Size ScreenResolution { get; protected set; }

        /// <summary>
        /// Returns our Appliance wall Layout
        /// </summary>
        public Size OutputLayout { get; protected set; }

        /// <summary>
        /// Returns our Appliance video wall's total size in pixel
        /// </summary>
        public Size TotalSize { get; protected set; }

        public string[] Sources
        {
            // ToArray builds a new array of the cached names, so the caller can iterate it while
            // the cache changes later.
            get { return sourceCache.Keys.ToArray(); }
        }

        /// <summary>
        /// Returned by GetWindowSource when a window has neither a tour name nor a source; the
        /// constructor sets it to an empty string.
        /// </summary>
        public string NoSource { get; set; }

        public string[] RtspServerNames
        {
            get { return rtspServerCache.Keys.ToArray(); }
        }

        public string NoRtspServer { get; set; }

        public string[] StreamingServerNames
        {
            get { return streamingServerCache.Keys.ToArray(); }
        }

        public string NoStreamingServer { get; set; }

        public string[] EncoderNames
        {
            get { return encoderCache.Keys.ToArray(); }
        }

        public string NoEncoder { get; set; }

        public string[] AudioEncoderNames
        {
            get { return audioEncoderCache.Keys.ToArray(); }
        }

        public string NoAudioEncoder { get; set; }

        public string[] RecordingNames
        {
            get { return recordingCache.Keys.ToArray(); }
        }

        public string NoRecording { get; set; }

        public string[] AudioTrackNames
        {
            get { return audioTrackCache.Keys.ToArray(); }
        }

        /// <summary>
        /// Returns the monitor rectangles in output grid order.
        /// From left to right then top down.
        /// The position are relative to the appliance desktop.
        /// </summary>
        public List<Rectangle> MonitorRects { get { return monitorRects; } }

        /// <summary>
        /// The constructor sets snapping not suspended and turns on all four snap targets.
        /// </summary>
        public bool SuspendSnapping { get; set; }
        public bool SnapToWindows { get; set; }
        public bool SnapToOutputs { get; set; }
        public bool SnapToWallCenter { get; set; }
        public bool SnapToOutputsCenters { get; set; }

        /// <summary>
        /// Returns the screen containing given appliance controller instance IP address
        /// </summary>
        public virtual Screen ConsoleScreen
        {
            get
            {
                // The base class has no screen to report and gives null; this is virtual so a
                // derived controller can supply one.
                return null;
            }
        }

        /// <summary>
        /// Index of the window with the Marquee
        /// </summary>
        public int MarqueeIndex { get; protected set; }

        /// <summary>
        /// First source configured for the appliance
        /// </summary>
        protected string FirstSource
        {
            get
            {
                // First() throws InvalidOperationException on an empty cache, so at least one
                // source must be cached; the key it gives is the first in dictionary enumeration
                // order.
                return sourceCache.Keys.First();
            }
        }

        /// <summary>
        /// IsInitialized stays false until an Init call reaches its success path; every placeholder
        /// name starts empty and every size starts at 0x0.
        /// </summary>
        public ApplianceControllerInstance()
        {
            IsInitialized = false;
            ScreenResolution = new Size(0, 0);
            OutputLayout = new Size(0,0);
            TotalSize = new Size(0, 0);
            SuspendSnapping = false;
            SnapToWindows = true;
            SnapToOutputs = true;
            SnapToWallCenter = true;
            SnapToOutputsCenters = true;
            NoSource = string.Empty;
            NoLayout = string.Empty;
            NoEncoder = string.Empty;
            NoAudioEncoder = string.Empty;
            NoRtspServer = string.Empty;
            NoStreamingServer = string.Empty;
            NoRecording = string.Empty;
        }

        /// <summary>
        /// Returns the current Appliance, designed so that the Appliance is readOnly.
        /// </summary>
        public Appliance Appliance
        {
            get { return appliance; }
        }

        /// <summary>
        /// Returns the current Windows list, designed so that the list is readOnly.
        /// </summary>
        protected List<Appliance.StreamingWindow> Windows
        {
            get { return windows.GetCopy(); }
        }

        /// <summary>
        /// Returns the list of indexes in top down Z order
        /// </summary>
        protected List<int> ZOrderedWindows
        {
            get { return windows.ZOrderedList; }
        }

        protected Appliance.SourceSettings[] SourcesSettings
        {
            get { return sourceCache.Values.ToArray(); }
        }

        /// <summary>
        /// Each shorter overload forwards to the next one, passing false for the flag it lacks; the
        /// longest is reached with noLayout and autoStart false and distributedWallName null.
        /// </summary>
        public virtual InitError Init(Appliance appliance, string password, bool startWithoutBackground)
        {
            return Init(appliance, password, startWithoutBackground, false);
        }

        public virtual InitError Init(Appliance appliance, string password, bool startWithoutBackground, bool windowsAlwaysOnTop)
        {
            return Init(appliance, password, startWithoutBackground, windowsAlwaysOnTop, false);
        }

        public virtual InitError Init(Appliance appliance, string password, bool startWithoutBackground, bool windowsAlwaysOnTop, bool noWindowsFrame)
        {
            return Init(appliance, password, startWithoutBackground, windowsAlwaysOnTop, noWindowsFrame, false);
        }

        public virtual InitError Init(Appliance appliance, string password, bool startWithoutBackground, bool windowsAlwaysOnTop, bool noWindowsFrame, bool staticCapture)
        {
            return Init(appliance, password, startWithoutBackground, windowsAlwaysOnTop, noWindowsFrame, staticCapture, false, false);
        }

        public virtual InitError Init(Appliance appliance, string password, bool startWithoutBackground, bool windowsAlwaysOnTop, bool noWindowsFrame, bool staticCapture, bool noLayout, bool autoStart, string distributedWallName = null)
        {
            // The old connection is closed before the field is replaced, so it does not stay open
            // once its reference is gone.
            if (Appliance != null && Appliance.IsConnected)
                Appliance.Disconnect();

            this.appliance = appliance;

            // The cache is cleared under its own lock, so no source names from a previous
            // appliance survive into this one.
            lock (sourceCache)
                sourceCache.Clear();

            using (new NetworkConnection(this))
            {
                // Removing each handler before adding it keeps a repeated Init on the same
                // appliance object from registering the handlers twice.
                this.appliance.Connected -= ApplianceConnected;
                this.appliance.Connected += ApplianceConnected;
                this.appliance.Disconnected -= OnDisconnected;
                this.appliance.Disconnected += OnDisconnected;

                // Connect to our Appliance
                if (!appliance.IsConnected)
                {
                    Appliance.CommandStatus connectResult;
                    // Each InvalidPassword result raises PasswordRequested and retries with the
                    // password the handler returns; with no subscriber, Init gives up with
                    // InvalidPassword.
                    while ((connectResult = appliance.Connect(password, appliance.ConnectType)) == Appliance.CommandStatus.InvalidPassword)
                    {
                        // Request new password
                        if (PasswordRequested == null)
                            return InitError.InvalidPassword;

                        var passwordRequestedEventArgs = new PasswordRequestedEventArgs();
                        PasswordRequested(this, passwordRequestedEventArgs);
                        password = passwordRequestedEventArgs.Password;
                    }

                    // Test for canceled first in connectResult Could be connecting to an appliance, but
                    // it can also be canceling connecting to an unstarted secondary device, in
                    // which case the networkAPI will send UnableToConnect as a return.
                    if (connectResult == Appliance.CommandStatus.ConnectionCanceled || connectResult == Appliance.CommandStatus.UnableToConnect)
                        return InitError.Canceled;

                    // Start the appliance
                    if (!appliance.IsStarted)
                    {
                        ConnectionStatusUpdate(ConnectionStatuses.StartingAppliance);

                        StartConditionValidation(ConnectionStatuses.StartingAppliance);

                        // A warning the user has already accepted overrides the argument; the
                        // changed value also reaches SetAutoStart further down.
                        if (WarningAcceptedStartNoBackground == true)
                            startWithoutBackground = true;

                        // Blocked, DisplaySettingsError, BezelManagementPreparationError and
                        // StartFailedDueToDevice each map to their own InitError; any other result
                        // that is not Success becomes UnableToStart.
                        Appliance.CommandStatus result = appliance.Start(startWithoutBackground, windowsAlwaysOnTop,  noWindowsFrame, staticCapture, noLayout, distributedWallName);
                        if (result == Appliance.CommandStatus.Blocked)
                        {
                            return InitError.ConnectionToNotStartedSecondaryDevice;
                        }
                        else if (result == Appliance.CommandStatus.DisplaySettingsError)
                        {
                            return InitError.DisplaySettingsError;
                        }
                        else if (result == Appliance.CommandStatus.BezelManagementPreparationError)
                        {
                            return InitError.BezelManagementPreparationError;
                        }
                        else if (result == Appliance.CommandStatus.StartFailedDueToDevice)
                        {
                            return InitError.StartFailedDueToDevice;
                        }
                        else if (result != Appliance.CommandStatus.Success)
                        {
                            return InitError.UnableToStart;
                        }
                    }
                    else
                    {
                        // Verify the state
                        string neededApplianceRole;
                        // This branch runs when the appliance is already started; its role and
                        // current distributed wall name decide whether this connection is allowed.
                        appliance.GetApplianceRole(out neededApplianceRole);

                        string currentDistributedWallName;
                        appliance.GetCurrentDistributedWallName(out currentDistributedWallName);

                        // If using Default role, we can't be running a real distributed wall.
                        if (neededApplianceRole == DefaultApplianceRole && !string.IsNullOrEmpty(currentDistributedWallName))
                        {
                            return InitError.ConnectionToAlreadyStartedSecondaryDevice;
                        }

                        // Verify that the "Live Bezel mode" is not activated since we can't start a
                        // scene in this mode
                        if (neededApplianceRole == PrimaryApplianceRole)
                        {
                            // Short-circuit evaluation means the pattern is hidden only when live
                            // bezel mode is on, and only a failure to hide it stops Init.
                            if (appliance.IsLiveBezelModeOn() && appliance.HideDistributedWallPattern() != Appliance.CommandStatus.Success)
                            {
                                return InitError.ConnectionInLiveBezelMode;
                            }
                        }
                    }
                }

                // This also runs when the appliance was already connected on entry, which skips
                // the connect and start steps; an appliance that is still not started is reported
                // as InvalidIP.
                if (!appliance.IsStarted)
                {
                    ConnectionStatusUpdate(ConnectionStatuses.InvalidIP);
                    return InitError.InvalidIP;
                }

                InitError controllerCompatibilityVerificationResult = ValidateControllerCompatibility();
                if (controllerCompatibilityVerificationResult != InitError.Success)
                {
                    return controllerCompatibilityVerificationResult;
                }

                ConnectionStatusUpdate(ConnectionStatuses.RetrievingData);

                // Capabilities is built here, and every optional cache below is gated on it.
                this.appliance.GetAPILevel(out apiLevel);
                Capabilities = new Appliance.NetworkAPICapabilities(this.appliance);

                string chromeProfileRootPath;
                this.appliance.GetApplianceImagePath(out chromeProfileRootPath);
                // Quotes are stripped first, then every case-sensitive occurrence of "Images" is
                // removed; for example "D:\App\Images" becomes "D:\App\".
                chromeProfileRootPath = chromeProfileRootPath.Replace("\"", string.Empty);
                ChromeOrEdgeProfilesRootPath = chromeProfileRootPath.Replace("Images", string.Empty);

                // update auto start settings, to autostart the appliance.
                this.appliance.SetAutoStart(autoStart, false, startWithoutBackground, noWindowsFrame, noLayout);

                // The schedules saved on the appliance are read once it is connected and started.
                scheduleManager.Appliance = this.appliance;
                scheduleManager.LoadFromController();

                VirtualSources = new VirtualSourceList();

                Size retMode;
                int pixelBurst;
                // The mode is the resolution of one output; it is stored as ScreenResolution and
                // used in the gap arithmetic below.
                this.appliance.GetMode(out retMode, out pixelBurst);
                ScreenResolution = retMode;

                // Source
                GetAllSourcesSettings(ref sourceCache);

                // Set GPUDecode default settings for IP Sources
                SetGPUDecodeForIPSource();

                RaiseSourceListChanged(new EventArgs());

                Size outputLayout;
                this.appliance.GetOutputLayout(out outputLayout);
                OutputLayout = outputLayout;

                this.appliance.GetMonitorPositions(out monitorRects);

                Size total;
                this.appliance.GetTotalSize(out total);
                TotalSize = total;
                // A 0x0 total size means no wall exists; the event is raised and Init returns
                // Canceled, leaving IsInitialized unchanged.
                if (TotalSize.Height == 0 && TotalSize.Width == 0)
                {
                    DistributedWallDoesNotExist(this, new EventArgs());
                    return InitError.Canceled;
                }

                // A single column has no gaps. With total width 3900, two columns and a 1920-wide
                // mode, the gap is (3900-3840)/1 = 60; with a total of 3800 it is -40, which
                // becomes an overlap of 20 and a gap of 0. Integer division truncates.
                if (outputLayout.Width == 1)
                    averageColumnGap = 0;
                else
                    averageColumnGap = (total.Width - (outputLayout.Width * retMode.Width)) / (outputLayout.Width - 1);
                // The same arithmetic applies to rows, using heights and the row count of the
                // output grid.
                if (outputLayout.Height == 1)
                    averageRowGap = 0;
                else
                    averageRowGap = (total.Height - (outputLayout.Height * retMode.Height)) / (outputLayout.Height - 1);

                if (averageColumnGap < 0)
                {
                    averageColumnOverlap = averageColumnGap / -2;
                    averageColumnGap = 0;
                }
                if (averageRowGap < 0)
                {
                    averageRowOverlap = averageRowGap / -2;
                    averageRowGap = 0;
                }

                if (WindowsDefinitionsChanged != null)
                    WindowsDefinitionsChanged(this, new EventArgs());

                // This tests the list as it was before GetLayouts below, so on a first Init, when
                // layouts is still null, the event is raised.
                if (layouts == null || layouts.Length == 0)
                {
                    if (LayoutListChanged != null)
                        LayoutListChanged(this, new EventArgs());
                }

                // Layouts
                this.appliance.GetLayouts(out layouts);
                // Both names are reset before they are chosen, so a layout from a previous
                // appliance does not carry over.
                layoutName = NoLayout;
                activeLayoutName = NoLayout;

                // Get Current layout on startup (after a Stop / Start, or at controller startup)
                // If there is a current scene, take it as the default ; otherwise, take the first scene of the list
                String retLayoutPath = NoLayout;
                // The current layout is queried only when a layout list exists; otherwise
                // retLayoutPath stays NoLayout and falls through to no selection.
                if (layouts != null)
                    appliance.GetCurrentLayout(out retLayoutPath);

                // A real current layout becomes both the selected and the active one. Otherwise
                // the first listed layout is selected but left inactive; for example, with layouts
                // {"A","B"} and no current layout, LayoutName is "A" and activeLayoutName is
                // NoLayout.
                if (!(retLayoutPath.Equals(string.Empty)) && !(retLayoutPath.Equals(NoLayout, StringComparison.InvariantCultureIgnoreCase)))
                {
                    LayoutName = retLayoutPath;
                    activeLayoutName = retLayoutPath;
                }
                else if (layouts != null && layouts.Length > 0)
                {
                    LayoutName = layouts[0];
                    activeLayoutName = NoLayout;
                }

                if (layouts == null || Layouts.Length == 0)
                {
                    if (PopupExtendedSourceInformation != null)
                    {
                        // The handler runs on a thread-pool thread, so Init does not wait for it
                        // and UI handlers must marshal back to their own thread.
                        System.Threading.ThreadPool.QueueUserWorkItem((param) =>
                            {
                                PopupExtendedSourceInformation(this, new EventArgs());
                            });
                    }
                }

                if(RegionChanged != null)
                    RegionChanged(this, new EventArgs());

                // Encoder
                if (Capabilities.IsSupported(Appliance.Capability.Encoder) == Appliance.CommandStatus.Success)
                {
                    GetAllEncodersSettings(ref encoderCache);
                    RaiseEncoderListChanged(new EventArgs());
                }

                // AudioEncoder
                if (Capabilities.IsSupported(Appliance.Capability.Audio) == Appliance.CommandStatus.Success)
                {
                    GetAllAudioEncodersSettings(ref audioEncoderCache);
                    RaiseAudioEncoderListChanged(new EventArgs());
                }

                // RtspServer
                if (Capabilities.IsSupported(Appliance.Capability.RTSPServer) == Appliance.CommandStatus.Success)
                {
                    GetAllRtspServersSettings(ref rtspServerCache);
                    RaiseRtspServerListChanged(new EventArgs());
                }

                // Recording
                if (Capabilities.IsSupported(Appliance.Capability.Recording) == Appliance.CommandStatus.Success)
                {
                    GetAllRecordingsSettings(ref recordingCache);
                    RaiseRecordingListChanged(new EventArgs());
                }

                // StreamingServer
                if (Capabilities.IsSupported(Appliance.Capability.StreamingServer_SRT) == Appliance.CommandStatus.Success)
                {
                    GetAllStreamingServersSettings(ref streamingServerCache);
                    RaiseStreamingServerListChanged(new EventArgs());
                }

                // Audio track
                if (Capabilities.IsSupported(Appliance.Capability.AudioTracks_Multiple_Outputs) == Appliance.CommandStatus.Success)
                {
                    // The adjusted list supplies the track names whose settings are fetched into
                    // audioTrackCache.
                    string[] audioTrackNames;
                    GetAdjustedAudioTrackList(out audioTrackNames);
                    GetAllAudioTracksSettings(ref audioTrackCache, audioTrackNames);
                    RaiseAudioTrackListChanged(new EventArgs());
                }

                // Audio outputs
                if (Capabilities.IsSupported(Appliance.Capability.AudioTracks_Multiple_Outputs) == Appliance.CommandStatus.Success)
                {
                    // The outputs use the same capability test as the tracks above, so both are
                    // loaded or neither is.
                    GetAllAudioOutputs(ref audioOutputCache);
                    RaiseAudioOutputListChanged(new EventArgs());
                }
            }

            // This is reached only after the whole using block succeeds, and IsInitialized becomes
            // true only on this path.
            ConnectionStatusUpdate(ConnectionStatuses.ConnectionCompleted);
            
            IsInitialized = true;

            return InitError.Success;
        }

        private InitError ValidateControllerCompatibility()
        {
            string appliancePackageVersionResponse = string.Empty;

            // An empty package version skips every check and is accepted as compatible.
            appliance.GetPackageVersion(out appliancePackageVersionResponse);

            if (!string.IsNullOrEmpty(appliancePackageVersionResponse))
            {
                int appliancePackageVersionMajor = -1, appliancePackageVersionMinor = -1, appliancePackageVersionBuild = -1, appliancePackageVersionRevision = -1;
                // A version string that cannot be split into its four numbers is rejected as
                // incompatible.
                if (!ExtractPackageVersionNumbers(appliancePackageVersionResponse, out appliancePackageVersionMajor, out appliancePackageVersionMinor, out appliancePackageVersionBuild, out appliancePackageVersionRevision)) {
                    return InitError.IncompatibleSoftwareVersions;
                }

                // Pre-3.3 Mura version are not compatible with this controller
                string applianceTypeResponse;
                appliance.GetApplianceType(out applianceTypeResponse);
                // Only the MuraApplianceType has a minimum version: major 2, or 3.2, is rejected,
                // while 3.3 and 4.0 pass.
                if (applianceTypeResponse == ApplianceControllerInstance.MuraApplianceType)
                {
                    if (appliancePackageVersionMajor < 3 || (appliancePackageVersionMajor == 3 && appliancePackageVersionMinor < 3))
                    {
                        return InitError.IncompatibleSoftwareVersions;
                    }
                }
            }

            return InitError.Success;
        }

        /// <summary>
        /// This and the next two methods turn the appliance's out parameter into a return value;
        /// they need Init to have assigned the appliance.
        /// </summary>
        public string GetApplianceType()
        {
            string applianceTypeResponse;
            appliance.GetApplianceType(out applianceTypeResponse);
            return applianceTypeResponse;
        }

        public string GetCurrentDistributedWallName()
        {
            string currentDistributedWallName;
            appliance.GetCurrentDistributedWallName(out currentDistributedWallName);
            return currentDistributedWallName;
        }

        public string GetDistributedWallPrimary(string distributedWallName)
        {
            string distributedWallPrimaryIpAddress = null;
            appliance.GetDistributedWallPrimary(distributedWallName, out distributedWallPrimaryIpAddress);
            return distributedWallPrimaryIpAddress;
        }

        public void CancelInit()
        {
            // A cancelled attempt reaches Init as ConnectionCanceled or UnableToConnect, and Init
            // maps both to InitError.Canceled.
            appliance.CancelConnectionAttempt();
        }

        public virtual void Stop(bool disconnect = true)
        {
            using (new NetworkActivity(this))
            {
                // IsInitialized is cleared inside the activity scope, and ApplianceStopped is
                // raised only after that scope has ended.
                appliance.Stop(disconnect);
                IsInitialized = false;
            }

            if (ApplianceStopped != null)
                ApplianceStopped(this, new EventArgs());
        }

        public virtual void Disconnect()
        {
            this.Appliance.Disconnect();
        }

        public void GetFaceNames(out string[] faceNames)
        {
            appliance.GetFaceNames(out faceNames);
        }

        public void GetIPXDevices(out string[] devices)
        {
            appliance.GetIPXDevices(out devices);
        }

        public virtual void RenameSource(string originalName, string newName)
        {
            using (new NetworkActivity(this))
            {
                // Ensure this isn't a virtual source
                int virtualSourceIndex = VirtualSources.Items.FindIndex(item => item.Name == originalName);
                // A virtual source exists only on the controller side. Its entry is renamed and
                // saved, its cached settings move to the new key, and the tour client data in
                // every layout is rewritten.
                if (virtualSourceIndex > -1)
                {
                    VirtualSources.Items[virtualSourceIndex].Name = newName;
                    SaveVirtualSources(VirtualSources);

                    // SourceCache is read, changed and assigned back as a whole; assigning before
                    // removing keeps the settings, and an existing entry under newName is
                    // overwritten.
                    var savePairs = SourceCache;
                    savePairs[newName] = savePairs[originalName];
                    savePairs.Remove(originalName);
                    SourceCache = savePairs;

                    // Rename sources touring inside the scenes
                    string[] layoutNames;
                    this.Appliance.GetLayouts(out layoutNames);
                    // Every layout on the appliance is scanned, not just the loaded one, so saved
                    // scenes that tour the old name are updated too.
                    foreach (string layoutName in layoutNames)
                    {
                        Appliance.Layout layout;
                        List<Appliance.StreamingWindow> windows;
                        this.Appliance.GetLayoutAndWindows(layoutName, out layout, out windows);

                        int windowCount;
                        layout.GetNumberOfWindows(out windowCount);
                        foreach (Appliance.StreamingWindow window in windows)
                        {
                            string currentSourceTouringValue;
                            var result = layout.GetWindowClientData(window.Index, ClientName, SourceTouring, out currentSourceTouringValue);

                            // Only windows whose tour value matches originalName exactly are
                            // changed, because == is an ordinal, case-sensitive comparison.
                            if (result == Appliance.CommandStatus.Success && currentSourceTouringValue == originalName)
                                layout.SetWindowClientData(window.Index, ClientName, SourceTouring, newName, false);
                        }
                    }

                    // The refresh runs later on the thread pool under lockObject, so RenameSource
                    // returns before the layout is reloaded.
                    System.Threading.ThreadPool.QueueUserWorkItem((param) =>
                        {
                            lock (lockObject)
                                UpdateLayout();
                        });
                }
                else
                {
                    // A physical source is renamed on the appliance first, then its cached
                    // settings are moved to the new key.
                    Appliance.Source originalSource;
                    appliance.GetSource(originalName, out originalSource);
                    originalSource.Rename(newName);

                    sourceCache[newName] = sourceCache[originalName];
                    sourceCache.Remove(originalName);

                    RaiseSourceListChanged(new EventArgs());

                    // The scan uses the field list of current windows and is case-insensitive; a
                    // single UpdateLayout covers every affected window, so the loop stops at the
                    // first match.
                    foreach (Appliance.StreamingWindow window in windows)
                    {
                        if (window.Source.Equals(originalName, StringComparison.CurrentCultureIgnoreCase))
                        {
                            UpdateLayout();
                            break;
                        }
                    }

                    // Keep virtual sources up to date if a source name has changed
                    foreach(VirtualSource virtualSource in VirtualSources.Items.ToList())
                    {
                        var virtualSourcesSources = virtualSource.Sources;
                        int sourceIndex = virtualSourcesSources.FindIndex(item => item == originalName);
                        if (sourceIndex > -1)
                        {
                            for (int i = sourceIndex; i < virtualSourcesSources.Count; i++)
                                if (virtualSourcesSources[i] == originalName)
                                    virtualSourcesSources[i] = newName;
                            UpdateVirtualSource(virtualSource);
                        }
                    }
                }
            }
        }

        public int WindowIndexFromPoint(Point location)
        {
            // Holding ListLock keeps the list stable while it is walked from top to bottom, so
            // where windows overlap, the topmost one that contains the point wins.
            lock (windows.ListLock)
            {
                // take list top to bottom
                foreach (int index in windows.ZOrderedList)
                {
                    if (GetWindowPosition(index).Contains(location))
                        return index;
                }
            }
            return InvalidWindowIndex;
        }

        /// <summary>
        /// Returns the position of a given window
        /// The position is relative to the appliance desktop
        /// Returns Rectangle.Empty on failure
        /// </summary>
        public Rectangle GetWindowPosition(int windowIndex)
        {
            // An index at or beyond Count gives Rectangle.Empty, which contains no point, so it
            // never matches in WindowIndexFromPoint.
            if (windowIndex < windows.Count)
                return windows[windowIndex].Position;
            else
                return Rectangle.Empty;
        }

        /// <summary>
        /// Returns the name of the source connected to the given window index
        /// If there are no connected source, returns NoSource
        /// </summary>
        public virtual string GetWindowSource(int windowIndex)
        {
            // A non-empty tour name stored as client data takes precedence over the window's
            // directly assigned source.
            if (windowIndex >= 0 && windowIndex < windows.Count)
            {
                string tourName;
                if (Layout.GetWindowClientData(windowIndex, ClientName, SourceTouring, out tourName) == Appliance.CommandStatus.Success &&
                    !string.IsNullOrEmpty(tourName))
                {
                    return tourName;
                }

                string retSource = windows[windowIndex].Source;
                // An empty source string means nothing is connected, so the method falls through
                // to NoSource.
                if (retSource != string.Empty)
                    return retSource;
            }
            return NoSource;
        }

        /// <summary>
        /// Returns the z order of a window
        /// </summary>
        public int GetWindowZ(int windowIndex)
        {
            // Gives -1 for InvalidWindowIndex, for an index past the end and for an empty list;
            // otherwise it gives the window's stored Z value.
            if (InvalidWindowIndex == windowIndex || windowIndex > windows.Count - 1 || windows == null || windows.Count == 0)
                return -1;
            else
                return windows[windowIndex].Z;
        }
        /// <summary>
        /// Retreives all the text overlays data for a window. If no text overlays are visible on a given window
        /// index then the list returned will be empty.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="textOverlays"></param>        
        public void GetWindowTextOverlays(int index, out System.Collections.Generic.List<Appliance.TextOverlay> textOverlays)
        {
            // This goes through the Layout property, which refers to the layout currently loaded
            // by the controller.
            Layout.GetWindowTextOverlays(index, out textOverlays);        
        }

        /// <summary>
        /// Get windows scaling filtering to use when resizing sources
        /// </summary>
        /// <param name="windowIndex"></param>
        /// <returns></returns>
        public Appliance.ScalingFiltering GetScalingFiltering(int windowIndex)
        {
            Appliance.ScalingFiltering filtering;
            // The filtering is read through the layout field, and the value filled into the out
            // parameter is returned without checking the command status.
            this.layout.GetWindowFiltering(windowIndex, out filtering);
            return filtering;
        }

        /// <summary>
        /// Set windows scaling filtering to use when resizing sources
        /// </summary>
        /// <param name="windowIndex"></param>
        /// <param name="filtering"></param>
        public void SetScalingFiltering(int windowIndex, Appliance.ScalingFiltering filtering)
        {
            // This changes only the given window in the layout field; the result status is
            // discarded.
            this.layout.SetWindowFiltering(windowIndex, filtering);
        }
    }
}
