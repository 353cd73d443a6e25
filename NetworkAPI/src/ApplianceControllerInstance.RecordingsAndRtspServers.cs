/*
 * Keeps local caches of recording, RTSP server and source settings in step with the appliance,
 * raises change events when they move, and refreshes the current layout and its windows. Create,
 * rename, delete and toggle operations send the command through Appliance first, and only on OK
 * update the matching cache entry and raise the list-changed event. The Set methods are different:
 * they write the cache before contacting the appliance. Cache readers build a new settings object
 * from the cached entry under a lock, or return default settings for unknown names, so they never
 * put out null. Bulk loaders clear a cache, put a placeholder under NoRecording or NoRtspServer
 * first, then fill it from the appliance.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Timers;
using System.Text.RegularExpressions;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace NetworkAPI
{
	public partial class ApplianceControllerInstance
	{
		/// <summary>
		/// Reloads the layout named by layoutName together with its streaming windows inside a
		/// NetworkActivity scope. The windows collection is emptied and refilled with whatever the
		/// appliance returned before the null check. When the layout is gone, layoutName falls back
		/// to NoLayout, and neither the marquee nor the LayoutChanged event is updated.
		/// </summary>
		protected void UpdateLayout()
		{
			using (new NetworkActivity(this))
			{
				List<Appliance.StreamingWindow> streamingWindows = new List<Appliance.StreamingWindow>();
				appliance.GetLayoutAndWindows(layoutName, out layout, out streamingWindows);
				windows.Clear();
				windows.Add(streamingWindows);
				if (layout == null)
				{
					layoutName = NoLayout;
					return;
				}
				// Both marquee calls finish before OnLayoutChanged, so LayoutChanged handlers run
				// only after the marquee refresh for the new layout is done.
				MarqueeIndex = GetMarqueeWindowIndex();
				GetMarqueeData();
				OnLayoutChanged();
			}
		}

		/// <summary>
		/// Sorts the windows by Z order before notifying, so handlers see them in that order. The
		/// delegate is copied to a local first, so the null check and the call use the same
		/// instance even if handlers are removed on another thread in between.
		/// </summary>
		protected void OnLayoutChanged()
		{
			windows.SortByZOrder();
			var LayoutChanged = this.LayoutChanged;
			if (LayoutChanged != null)
				LayoutChanged(this, new EventArgs());
		}

		/// <summary>
		/// Guards on the layouts field, then iterates the Layouts property. The match is
		/// case-insensitive and culture-invariant, so "main" matches "MAIN". Returns false when the
		/// field is null or no name matches.
		/// </summary>
		protected bool LayoutExist(string layoutToSearch)
		{
			if (layouts == null)
			{
				return false;
			}

			foreach (string existingLayout in Layouts)
			{
				if (existingLayout.Equals(layoutToSearch, StringComparison.InvariantCultureIgnoreCase))
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Only assigning a whole dictionary raises RecordingListChanged; adding to or removing
		/// from the returned dictionary raises nothing.
		/// </summary>
		public Dictionary<string, Appliance.RecordingSettings> RecordingCache
		{
			get
			{
				return recordingCache;
			}
			set
			{
				recordingCache = value;
				RaiseRecordingListChanged(new EventArgs());
			}
		}

		/// <summary>
		/// Creates the recording on the appliance, then reads its settings back, so the cache entry
		/// holds what the appliance stored rather than the arguments. When the create succeeds, the
		/// returned status is that of the read-back. An OK create followed by a failed read
		/// therefore returns the read's error and leaves the new entry out of the cache.
		/// </summary>
		public virtual Appliance.CommandStatus CreateRecording(string recordingName, string encoderName, string filePath, string fileName, string username = null, string password = null)
		{
			Appliance.CommandStatus result = Appliance.CreateRecording(recordingName, encoderName, filePath, fileName, username, password);

			if (result == Appliance.CommandStatus.OK)
			{
				// Get the settings and cache them since NB should send notification
				Appliance.RecordingSettings recordingSettings = null;
				result = Appliance.GetRecordingSettings(recordingName, out recordingSettings);
				if (result == Appliance.CommandStatus.OK)
				{
					recordingCache[recordingName] = recordingSettings;
					RaiseRecordingListChanged(new EventArgs());
				}
			}

			return result;
		}

		/// <summary>
		/// Renames on the appliance first, and the cache changes only on OK. The existing cached
		/// object moves to the new key with its RecordingName updated, rather than being reloaded
		/// from the appliance. The original name must already be a cache key, or the indexer throws
		/// KeyNotFoundException.
		/// </summary>
		public virtual Appliance.CommandStatus RenameRecording(string originalRecordingName, string newRecordingName)
		{
			Appliance.Recording recordingToRename = null;
			Appliance.CommandStatus result = appliance.GetRecording(originalRecordingName, out recordingToRename);
			if (result == Appliance.CommandStatus.OK && recordingToRename != null)
			{
				result = recordingToRename.Rename(newRecordingName);
				if (result == Appliance.CommandStatus.OK)
				{
					recordingCache[newRecordingName] = recordingCache[originalRecordingName];
					recordingCache[newRecordingName].RecordingName = newRecordingName;
					recordingCache.Remove(originalRecordingName);
					RaiseRecordingListChanged(new EventArgs());
				}
			}

			return result;
		}


		/// <summary>
		/// Duplicates a recording from its cached settings. The copy is made inactive and given the
		/// new name and a file name built from "Rec". It is created on the appliance with the
		/// original encoder and path, and then receives the rest of the original settings through
		/// SetRecordingSettings.
		/// </summary>
		public virtual Appliance.CommandStatus CopyRecording(string originalRecordingName, string newRecordingName)
		{
			Appliance.CommandStatus result = Appliance.CommandStatus.UnknownError;
			Appliance.RecordingSettings recordingSettings = null;
			Appliance.Recording newRecording = null;
			using (new NetworkActivity(this))
			{
				this.GetRecordingSettings(originalRecordingName, out recordingSettings);

				// We should make sure the new recording is inactive
				recordingSettings.State = Appliance.RecordingSettings.RecordingState.Rec_Inactive;

				// Need to detect filename collision
				int index = -1;
				if (recordingSettings != null)
				{
					recordingSettings.RecordingName = newRecordingName;
					recordingSettings.FileName = "Rec";

					// index starts at -1 and is pre-incremented inside the call. The first attempt
					// is therefore "Rec.MP4", followed by "Rec (1).MP4", "Rec (2).MP4" and so on
					// while the appliance reports FileDestinationAlreadyExists. Any other status
					// ends the loop. No username or password is passed to CreateRecording.
					do
					{
						result = this.CreateRecording(newRecordingName, recordingSettings.EncoderSettings.EncoderName, recordingSettings.FilePath, recordingSettings.FileName + ((++index > 0) ? " (" + index.ToString() + ").MP4" : ".MP4"));
					} while (result == Appliance.CommandStatus.FileDestinationAlreadyExists);

					if(result == Appliance.CommandStatus.OK)
					{
						// Rebuilds the name of the attempt that succeeded, since index was not
						// incremented after it. With index 2 the stored FileName becomes "Rec
						// (2).MP4", matching the created file.
						recordingSettings.FileName = recordingSettings.FileName + (index > 0 ? " (" + index.ToString() + ").MP4" : ".MP4");
						result = this.Appliance.GetRecording(newRecordingName, out newRecording);
						if (result == Appliance.CommandStatus.OK && newRecording != null)
						{
							// Both skip flags are true, so Username and Password are nulled in the
							// copy sent to the appliance. The cache entry still gets the full
							// settings, including the credentials taken from the original's cached
							// entry.
							result = this.SetRecordingSettings(newRecordingName, recordingSettings, true, true);
							if (result == Appliance.CommandStatus.OK)
							{
								// NB will resend an updated RC list so RecordingCache will be good
								RaiseRecordingListChanged(new EventArgs());
							}
						}
					}
				}
			}
			return result;
		}

		public virtual Appliance.CommandStatus DeleteRecording(string recordingName)
		{
			using (new NetworkActivity(this))
			{
				Appliance.CommandStatus result = Appliance.CommandStatus.UnknownError;
				// The recordingCache lock is held across the appliance delete, the cache removal
				// and the event. GetRecordingSettings and SetRecordingSettings wait on the same
				// lock meanwhile, and RecordingListChanged handlers run while it is held.
				lock (recordingCache)
				{
					result = this.Appliance.DeleteRecording(recordingName);
					if( result == Appliance.CommandStatus.OK )
					{
						recordingCache.Remove(recordingName);
						RaiseRecordingListChanged(new EventArgs());
					}
				}
				return result;
			}
		}

		/// <summary>
		/// The caller gets its own settings object built from the cached entry, not the cached
		/// reference itself. A missing name, or any other exception from the lookup or the
		/// constructor, yields default settings instead of throwing.
		/// </summary>
		public void GetRecordingSettings(string recordingName, out Appliance.RecordingSettings settings)
		{
			lock (recordingCache)
			{
				try
				{
					settings = new Appliance.RecordingSettings(recordingCache[recordingName]);
				}
				catch
				{
					settings = new Appliance.RecordingSettings();
				}
			}
		}

		/// <summary>
		/// Clears the given dictionary and refills it from one bulk appliance query. The
		/// NoRecording placeholder goes in first and appliance entries are added with Add, so an
		/// appliance entry keyed the same as the placeholder throws ArgumentException. The
		/// placeholder is added whatever status came back, and that status is returned unchanged.
		/// </summary>
		protected Appliance.CommandStatus GetAllRecordingsSettings(ref Dictionary<string, Appliance.RecordingSettings> recordingCache)
		{
			recordingCache.Clear();
			Dictionary<string, Appliance.RecordingSettings> applianceRecordingCache = null;
			Appliance.CommandStatus result = this.Appliance.GetAllRecordingsSettings(out applianceRecordingCache);
			recordingCache[NoRecording] = new Appliance.RecordingSettings();
			foreach (KeyValuePair<string, Appliance.RecordingSettings> recordingNameAndSettingSet in applianceRecordingCache)
			{
				recordingCache.Add(recordingNameAndSettingSet.Key, recordingNameAndSettingSet.Value);
			}

			return result;
		}

		/// <summary>
		/// Per-name loader that ignores each appliance status, stores whatever settings object the
		/// call put out, and invokes action after every entry. Unlike the name-list
		/// GetAllRecordingsSettings, it does not skip NoRecording, so a NoRecording name in the
		/// list overwrites the placeholder with the appliance's answer.
		/// </summary>
		protected virtual void GetRecordingSettings(ref Dictionary<string, Appliance.RecordingSettings> recordingCache, string[] recordingNames, Action action)
		{
			recordingCache.Clear();
			recordingCache[NoRecording] = new Appliance.RecordingSettings();

			foreach (string recordingName in recordingNames)
			{
				Appliance.RecordingSettings recordingSettings;
				this.Appliance.GetRecordingSettings(recordingName, out recordingSettings);
				recordingCache[recordingName] = recordingSettings;
				if (action != null)
				{
					action.Invoke();
				}
			}
		}

		/// <summary>
		/// A new object built from settings goes into the cache before the appliance is contacted.
		/// The cache therefore holds the new values even if the recording is not found or the
		/// update fails. The copy sent to the appliance is separate, so nulling its credentials
		/// leaves the cached Username and Password intact.
		/// </summary>
		public virtual Appliance.CommandStatus SetRecordingSettings(string recordingName, Appliance.RecordingSettings settings, bool skipUserName = false, bool skipPassword = false)
		{
			Appliance.CommandStatus result = Appliance.CommandStatus.UnknownError;
			lock (recordingCache)
			{
				recordingCache[recordingName] = new Appliance.RecordingSettings(settings);
			}

			Appliance.RecordingSettings settingsSentToAppliance = new Appliance.RecordingSettings(settings);

			// Now update the appliance
			Appliance.Recording recordingToUpdate = null;
			result = this.Appliance.GetRecording(recordingName, out recordingToUpdate);
			if( result == Appliance.CommandStatus.OK && recordingToUpdate != null )
			{
				if (skipUserName == true)
				{
					settingsSentToAppliance.Username = null;
				}

				if (skipPassword == true)
				{
					settingsSentToAppliance.Password = null;
				}

				result = recordingToUpdate.SetSettings(settingsSentToAppliance);
			}
			return result;
		}

		/// <summary>
		/// Decides from the state the appliance reports now, not the cached state: Rec_Active stops
		/// the recording, and any other state starts it.
		/// </summary>
		public Appliance.CommandStatus ToggleRecordingActiveInactive(string recordingName)
		{
			Appliance.CommandStatus result = Appliance.CommandStatus.UnknownError;

			// First see if we are an error just starting/stopping then we may not need to update the cache
			// this way we avoid multiple notifications which would cause a full redraw
			Appliance.RecordingSettings recordingSettings = null;
			result = this.appliance.GetRecordingSettings(recordingName, out recordingSettings);
			if( result == Appliance.CommandStatus.OK )
			{
				if (recordingSettings.State == Appliance.RecordingSettings.RecordingState.Rec_Active)
				{
					result = this.Appliance.StopRecording(recordingName);
				}
				else
				{
					result = this.Appliance.StartRecording(recordingName);
				}
			}

			// If we made a change, now grab/cache the information so we are certain that we get an update notification
			// Note questionable appliances where no notifications are recieved
			if( result == Appliance.CommandStatus.OK )
			{
				// Get the settings and cache them since NB should send notification
				result = this.appliance.GetRecordingSettings(recordingName, out recordingSettings);
				// Only State is copied into the existing cache entry, and its other fields stay as
				// they were. The name must already be a cache key. The status of this second read
				// replaces the start or stop status as the return value.
				recordingCache[recordingName].State = recordingSettings.State;
				RaiseRecordingListChanged(new EventArgs());
			}

			return result;
		}

		/// <summary>
		/// Finds the first free name derived from baseName. A trailing " (n)" is stripped first, so
		/// "Rec (3)" and "Rec" both reduce to "Rec". The candidates are then "Rec", "Rec (1)", "Rec
		/// (2)" and so on, until DoesRecordingAlreadyExist returns false. Index 0 yields the bare
		/// name, so a free base comes back without any suffix.
		/// </summary>
		public string GetNewRecordingName(string baseName)
		{
			Regex regex = new Regex(" \\(\\d+\\)$");
			string normalizedName = regex.Replace(baseName, String.Empty);

			System.Text.StringBuilder updatedName = new System.Text.StringBuilder();
			int index = 0;
			do
			{
				updatedName.Clear();
				updatedName.Append(normalizedName);
				if (index > 0)
				{
					updatedName.Append(" (" + index.ToString() + ")");
				}
				index++;
			} while (this.DoesRecordingAlreadyExist(updatedName.ToString()));

			return updatedName.ToString();
		}

		/// <summary>
		/// Compares against RecordingNames ignoring case under the current culture, so "rec" counts
		/// as existing when "Rec" is listed.
		/// </summary>
		public bool DoesRecordingAlreadyExist(string name)
		{
			return -1 != Array.FindIndex(RecordingNames, (recordingName) => { return recordingName.Equals(name, StringComparison.CurrentCultureIgnoreCase); });
		}

		/// <summary>
		/// Same loader with no per-entry callback.
		/// </summary>
		protected Appliance.CommandStatus GetAllRecordingsSettings(ref Dictionary<string, Appliance.RecordingSettings> recordingCache, string[] recordingNames)
		{
			return this.GetAllRecordingsSettings(ref recordingCache, recordingNames, null);
		}

		/// <summary>
		/// Rebuilds the cache from a name list, with the NoRecording placeholder first. NoRecording
		/// names are skipped, so the placeholder keeps its default settings. A failed lookup leaves
		/// that name out and becomes the returned status, but the loop carries on. With several
		/// failures the last one wins, and OK comes back only if every lookup succeeded. action
		/// runs only after an entry is stored.
		/// </summary>
		protected virtual Appliance.CommandStatus GetAllRecordingsSettings(ref Dictionary<string, Appliance.RecordingSettings> recordingCache, string[] recordingNames, Action action)
		{
			Appliance.CommandStatus result = Appliance.CommandStatus.OK;
			recordingCache.Clear();
			recordingCache[NoRecording] = new Appliance.RecordingSettings();

			foreach (string recordingName in recordingNames)
			{
				if (recordingName != NoRecording)
				{
					Appliance.RecordingSettings recordingSettings;
					Appliance.CommandStatus lastResult = this.Appliance.GetRecordingSettings(recordingName, out recordingSettings);
					if (lastResult != Appliance.CommandStatus.OK)
					{
						result = lastResult;
						continue;
					}
					recordingCache[recordingName] = recordingSettings;
					if (action != null)
					{
						action.Invoke();
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Sorts the appliance names with the default comparer, then inserts NoRecording at index
		/// 0, so it always leads whatever the sort order. NotFound counts as success, so an
		/// appliance with no recordings yields a one-element array holding NoRecording. Any other
		/// status hands back the appliance's array as it is, possibly null and without the
		/// placeholder.
		/// </summary>
		protected virtual Appliance.CommandStatus GetAdjustedRecordingList(out string[] applianceRecordings)
		{
			string[] recordingNames = null;
			Appliance.CommandStatus result = appliance.GetRecordingNames(out recordingNames);
			if (result == Appliance.CommandStatus.OK || result == Appliance.CommandStatus.NotFound)
			{
				List<String> recordingList = new List<string>();
				if (recordingNames != null)
				{
					recordingList.AddRange(recordingNames);
				}

				recordingList.Sort();
				recordingList.Insert(0, NoRecording);
				applianceRecordings = recordingList.ToArray();
			}
			else
			{
				applianceRecordings = recordingNames;
			}

			return result;
		}

		/// <summary>
		/// The delegate is copied to a local so the null check and the invocation use the same
		/// instance even if handlers change on another thread.
		/// </summary>
		protected virtual void RaiseRecordingListChanged(EventArgs args)
		{
			var RecordingListChanged = this.RecordingListChanged;
			if (RecordingListChanged != null)
				RecordingListChanged(this, args);
		}

		/// <summary>
		/// As with RecordingCache, only assigning a whole dictionary raises RtspServerListChanged.
		/// </summary>
		public Dictionary<string, Appliance.RtspServerSettings> RtspServerCache
		{
			get
			{
				return rtspServerCache;
			}
			set
			{
				rtspServerCache = value;
				RaiseRtspServerListChanged(new EventArgs());
			}
		}

		/// <summary>
		/// Same create-then-read-back pattern as CreateRecording. On OK the appliance's settings
		/// for the new server go into the cache and the list event fires. A failed read-back is
		/// returned and skips the cache.
		/// </summary>
		public virtual Appliance.CommandStatus CreateRtspServer(string rtspServerName, string encoderName, string audioEncoderName = null)
		{
			Appliance.CommandStatus result = Appliance.CreateRtspServer(rtspServerName, encoderName, audioEncoderName);

			if (result == Appliance.CommandStatus.OK)
			{
				// Get the settings and cache them since NB should send notification
				Appliance.RtspServerSettings rtspServerSettings = null;
				result = Appliance.GetRtspServerSettings(rtspServerName, out rtspServerSettings);
				if (result == Appliance.CommandStatus.OK)
				{
					rtspServerCache[rtspServerName] = rtspServerSettings;
					RaiseRtspServerListChanged(new EventArgs());
				}
			}

			return result;
		}

		/// <summary>
		/// Mirrors RenameRecording: the cached object moves to the new key with RtspServerName
		/// updated, and the original name must already be a cache key.
		/// </summary>
		public virtual Appliance.CommandStatus RenameRtspServer(string originalRtspServerName, string newRtspServerName)
		{
			Appliance.RtspServer rtspServerToRename = null;
			Appliance.CommandStatus result = appliance.GetRtspServer(originalRtspServerName, out rtspServerToRename);
			if (result == Appliance.CommandStatus.OK && rtspServerToRename != null)
			{
				result = rtspServerToRename.Rename(newRtspServerName);
				if (result == Appliance.CommandStatus.OK)
				{
					rtspServerCache[newRtspServerName] = rtspServerCache[originalRtspServerName];
					rtspServerCache[newRtspServerName].RtspServerName = newRtspServerName;
					rtspServerCache.Remove(originalRtspServerName);
					RaiseRtspServerListChanged(new EventArgs());
				}
			}

			return result;
		}

		/// <summary>
		/// Copies an RTSP server from its cached settings: new name, empty Suffix and inactive
		/// state. It is created with the original video encoder, plus the audio encoder when one is
		/// set, and then receives the full settings. newDynamicBasePort and newBasePort apply only
		/// when the original uses a static base port; a dynamic original keeps its flag and its
		/// BasePort value.
		/// </summary>
		public virtual Appliance.CommandStatus CopyRtspServer(string originalRtspServerName, string newRtspServerName, bool newDynamicBasePort, int newBasePort)
		{
			Appliance.CommandStatus result = Appliance.CommandStatus.UnknownError;
			Appliance.RtspServerSettings rtspServerSettings = null;
			Appliance.RtspServer newRtspServer = null;
			using (new NetworkActivity(this))
			{
				this.GetRtspServerSettings(originalRtspServerName, out rtspServerSettings);

				// We should make sure the new RtspServer is inactive
				rtspServerSettings.State = Appliance.RtspServerSettings.RtspServerState.Rtsp_Inactive;

				if (rtspServerSettings != null)
				{
					rtspServerSettings.RtspServerName = newRtspServerName;
					rtspServerSettings.Suffix = String.Empty;

					if (!rtspServerSettings.DynamicBasePort)
					{
						rtspServerSettings.DynamicBasePort = newDynamicBasePort;
						rtspServerSettings.BasePort = newBasePort;
					}

					result = this.CreateRtspServer(newRtspServerName, rtspServerSettings.EncoderSettings.EncoderName, rtspServerSettings.AudioEncoderSettings != null ? rtspServerSettings.AudioEncoderSettings.AudioEncoderName : null);
				}
				// A failed create is returned as it is, so no existing server of that name is overwritten.
				if (result == Appliance.CommandStatus.OK)
					result = this.Appliance.GetRtspServer(newRtspServerName, out newRtspServer);
				if (result == Appliance.CommandStatus.OK && newRtspServer != null)
				{
					// SetRtspServerSettings stores this very object in the cache, replacing the
					// read-back entry that CreateRtspServer put there.
					result = this.SetRtspServerSettings(newRtspServerName, rtspServerSettings);
					if (result == Appliance.CommandStatus.OK)
					{
						// NB will resend an updated RtspServerList so RtspServerCache will be good
						RaiseRtspServerListChanged(new EventArgs());
					}
				}
			}

			return result;
		}

		public virtual Appliance.CommandStatus DeleteRtspServer(string rtspServerName)
		{
			using (new NetworkActivity(this))
			{
				Appliance.CommandStatus result = Appliance.CommandStatus.UnknownError;
				// As in DeleteRecording, the lock is held across the appliance delete, the cache
				// removal and the event, so handlers run while it is held.
				lock (rtspServerCache)
				{
					result = this.Appliance.DeleteRtspServer(rtspServerName);
					if( result == Appliance.CommandStatus.OK )
					{
						rtspServerCache.Remove(rtspServerName);
						RaiseRtspServerListChanged(new EventArgs());
					}
				}
				return result;
			}
		}

		/// <summary>
		/// Returns a caller-owned object built from the cached entry, or default settings for an
		/// unknown name or any exception.
		/// </summary>
		public void GetRtspServerSettings(string rtspServerName, out Appliance.RtspServerSettings settings)
		{
			lock (rtspServerCache)
			{
				try
				{
					settings = new Appliance.RtspServerSettings(rtspServerCache[rtspServerName]);
				}
				catch
				{
					settings = new Appliance.RtspServerSettings();
				}
			}
		}

		/// <summary>
		/// Same shape as the recording bulk loader: clear, query once, add the NoRtspServer
		/// placeholder first, then Add each appliance entry and return the appliance status.
		/// </summary>
		protected Appliance.CommandStatus GetAllRtspServersSettings(ref Dictionary<string, Appliance.RtspServerSettings> rtspServerCache)
		{
			rtspServerCache.Clear();
			Dictionary<string, Appliance.RtspServerSettings> applianceRtspServerCache = null;
			Appliance.CommandStatus result = this.Appliance.GetAllRtspServersSettings(out applianceRtspServerCache);
			rtspServerCache[NoRtspServer] = new Appliance.RtspServerSettings();
			foreach (KeyValuePair<string, Appliance.RtspServerSettings> rtspServerNameAndSettingSet in applianceRtspServerCache)
			{
				rtspServerCache.Add(rtspServerNameAndSettingSet.Key, rtspServerNameAndSettingSet.Value);
			}

			return result;
		}

		/// <summary>
		/// Stores each appliance answer regardless of its status and runs action after each one.
		/// NoRtspServer in the list is not skipped.
		/// </summary>
		protected virtual void GetRtspServerSettings(ref Dictionary<string, Appliance.RtspServerSettings> rtspServerCache, string[] rtspServerNames, Action action)
		{
			rtspServerCache.Clear();
			rtspServerCache[NoRtspServer] = new Appliance.RtspServerSettings();

			foreach (string rtspServerName in rtspServerNames)
			{
				Appliance.RtspServerSettings rtspServerSettings;
				this.Appliance.GetRtspServerSettings(rtspServerName, out rtspServerSettings);
				rtspServerCache[rtspServerName] = rtspServerSettings;
				if (action != null)
				{
					action.Invoke();
				}
			}
		}

		/// <summary>
		/// The cache receives the caller's object itself, unlike SetRecordingSettings, which stores
		/// a new one. Later changes the caller makes to that object therefore show up in the cache.
		/// The cache is written before the appliance call and keeps the value even if the update
		/// fails.
		/// </summary>
		public virtual Appliance.CommandStatus SetRtspServerSettings(string rtspServerName, Appliance.RtspServerSettings settings)
		{
			Appliance.CommandStatus result = Appliance.CommandStatus.UnknownError;
			lock (rtspServerCache)
			{
				rtspServerCache[rtspServerName] = settings;
			}

			Appliance.RtspServer rtspServerToUpdate = null;
			result = this.Appliance.GetRtspServer(rtspServerName, out rtspServerToUpdate);
			if( result == Appliance.CommandStatus.OK && rtspServerToUpdate != null )
			{
				result = rtspServerToUpdate.SetSettings(settings);
			}
			return result;
		}

		/// <summary>
		/// Same flow as ToggleRecordingActiveInactive, deciding from the appliance's current state:
		/// Rtsp_Active stops the server, and anything else starts it.
		/// </summary>
		public Appliance.CommandStatus ToggleRtspServerActiveInactive(string rtspServerName)
		{
			Appliance.CommandStatus result = Appliance.CommandStatus.UnknownError;

			// First see if we are an error just starting/stopping then we may not need to update the cache
			// this way we avoid multiple notifications which would cause a full redraw
			Appliance.RtspServerSettings rtspServerSettings = null;
			result = this.appliance.GetRtspServerSettings(rtspServerName, out rtspServerSettings);
			if( result == Appliance.CommandStatus.OK )
			{
				if (rtspServerSettings.State == Appliance.RtspServerSettings.RtspServerState.Rtsp_Active)
				{
					result = this.Appliance.StopRtspServer(rtspServerName);
				}
				else
				{
					result = this.Appliance.StartRtspServer(rtspServerName);
				}
			}

			// If we made a change, now grab/cache the information so we are certain that we get an update notification
			// Note questionable appliances where no notifications are recieved
			if( result == Appliance.CommandStatus.OK )
			{
				// Get the settings and cache them since NB should send notification
				result = this.appliance.GetRtspServerSettings(rtspServerName, out rtspServerSettings);
				// Only State and URL are copied into the existing cache entry, and other cached
				// fields stay as they were. The name must already be a cache key, and the second
				// read's status becomes the return value.
				rtspServerCache[rtspServerName].State = rtspServerSettings.State;
				rtspServerCache[rtspServerName].URL = rtspServerSettings.URL;
				RaiseRtspServerListChanged(new EventArgs());
			}

			return result;
		}

		/// <summary>
		/// Same naming scheme as GetNewRecordingName, checked against RtspServerNames. "Cam (2)" is
		/// reduced to "Cam", then "Cam", "Cam (1)" and so on are tried in turn.
		/// </summary>
		public string GetNewRtspServerName(string baseName)
		{
			Regex regex = new Regex(" \\(\\d+\\)$");
			string normalizedName = regex.Replace(baseName, String.Empty);

			System.Text.StringBuilder updatedName = new System.Text.StringBuilder();
			int index = 0;
			do
			{
				updatedName.Clear();
				updatedName.Append(normalizedName);
				if (index > 0)
				{
					updatedName.Append(" (" + index.ToString() + ")");
				}
				index++;
			} while (this.DoesRtspServerAlreadyExist(updatedName.ToString()));

			return updatedName.ToString();
		}

		/// <summary>
		/// Compares ignoring case under the current culture, so "cam" matches a listed "Cam".
		/// </summary>
		public bool DoesRtspServerAlreadyExist(string name)
		{
			return -1 != Array.FindIndex(RtspServerNames, (rtspServerName) => { return rtspServerName.Equals(name, StringComparison.CurrentCultureIgnoreCase); });
		}

		/// <summary>
		/// A base port counts as taken when any cached server with a static port uses it, whatever
		/// that server's state, or when an active dynamic server has it. For example, an inactive
		/// static server on 6000 blocks 6000, while an inactive dynamic server whose BasePort is
		/// 6000 does not.
		/// </summary>
		public bool IsRtspServerBasePortAlreadyUsed(int basePort)
		{
			bool isStaticRtspServerPortsInUse = RtspServerCache.Any(rtspServer => !rtspServer.Value.DynamicBasePort && rtspServer.Value.BasePort == basePort);
			bool isDynamicRtspServerPortsInUse = RtspServerCache.Any(rtspServer => rtspServer.Value.DynamicBasePort 
			                                                                      && rtspServer.Value.State == Appliance.RtspServerSettings.RtspServerState.Rtsp_Active
			                                                                      && rtspServer.Value.BasePort == basePort);
			if (!isStaticRtspServerPortsInUse)
			{
				return isDynamicRtspServerPortsInUse;
			}
			else
			{
				return true;
			}
		}

		/// <summary>
		/// Accepts only nonzero multiples of 6. 6000 passes, 6003 fails because 6003 % 6 is 3, and
		/// 0 fails.
		/// </summary>
		public bool IsValidRTSPServerBasePort(int basePort)
		{
			return (basePort % 6 == 0) && (basePort != 0);
		}

		/// <summary>
		/// Same loader with no per-entry callback.
		/// </summary>
		protected Appliance.CommandStatus GetAllRtspServersSettings(ref Dictionary<string, Appliance.RtspServerSettings> rtspServerCache, string[] rtspServerNames)
		{
			return this.GetAllRtspServersSettings(ref rtspServerCache, rtspServerNames, null);
		}

		/// <summary>
		/// Same rules as the recording version: the placeholder comes first, NoRtspServer is
		/// skipped, and failed names are left out. The last failure is returned, and action runs
		/// after each stored entry.
		/// </summary>
		protected virtual Appliance.CommandStatus GetAllRtspServersSettings(ref Dictionary<string, Appliance.RtspServerSettings> rtspServerCache, string[] rtspServerNames, Action action)
		{
			Appliance.CommandStatus result = Appliance.CommandStatus.OK;
			rtspServerCache.Clear();
			rtspServerCache[NoRtspServer] = new Appliance.RtspServerSettings();

			foreach (string rtspServerName in rtspServerNames)
			{
				if (rtspServerName != NoRtspServer)
				{
					Appliance.RtspServerSettings rtspServerSettings;
					Appliance.CommandStatus lastResult = this.Appliance.GetRtspServerSettings(rtspServerName, out rtspServerSettings);
					if (lastResult != Appliance.CommandStatus.OK)
					{
						result = lastResult;
						continue;
					}
					rtspServerCache[rtspServerName] = rtspServerSettings;
					if (action != null)
					{
						action.Invoke();
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Sorted names with NoRtspServer placed first. NotFound counts as success and yields just
		/// the placeholder; other statuses return the appliance array as it is.
		/// </summary>
		protected virtual Appliance.CommandStatus GetAdjustedRtspServerList(out string[] applianceRtspServers)
		{
			string[] rtspServerNames = null;
			Appliance.CommandStatus result = appliance.GetRtspServerNames(out rtspServerNames);
			if (result == Appliance.CommandStatus.OK || result == Appliance.CommandStatus.NotFound)
			{
				List<String> rtspServerList = new List<string>();
				if (rtspServerNames != null)
				{
					rtspServerList.AddRange(rtspServerNames);
				}

				rtspServerList.Sort();
				rtspServerList.Insert(0, NoRtspServer);
				applianceRtspServers = rtspServerList.ToArray();
			}
			else
			{
				applianceRtspServers = rtspServerNames;
			}

			return result;
		}

		protected virtual void RaiseRtspServerListChanged(EventArgs args)
		{
			var RtspServerListChanged = this.RtspServerListChanged;
			if (RtspServerListChanged != null)
				RtspServerListChanged(this, args);
		}

		public ScheduleManager Scheduler
		{
			get
			{
				return scheduleManager;
			}
			set
			{
				scheduleManager = value;
			}
		}

		/// <summary>
		/// Assigning a new dictionary raises SourceListChanged at once, then queues UpdateLayout on
		/// the thread pool under lockObject. The setter returns before the layout is refreshed, so
		/// SourceListChanged handlers run first, and LayoutChanged may follow later on a pool
		/// thread.
		/// </summary>
		public Dictionary<string, Appliance.SourceSettings> SourceCache
		{
			get
			{
				return sourceCache;
			}
			set
			{
				sourceCache = value;
				RaiseSourceListChanged(new EventArgs());

				ThreadPool.QueueUserWorkItem(state =>
				{
					lock (lockObject)
					{
						UpdateLayout();
					}
				});
			}
		}

		/// <summary>
		/// Collects every window index in the current layout whose source matches
		/// virtualSourceName, ignoring case under the current culture. With no layout it returns
		/// false and an empty list. windowIndexes is always a fresh list.
		/// </summary>
		public bool IsVirtualSourceUsed(string virtualSourceName, out List<int> windowIndexes)
		{
			bool isUsed = false;
			windowIndexes = new List<int>();
			if (Layout != null)
			{
				int numWindows = 0;
				Layout.GetNumberOfWindows(out numWindows);
				for (int windowIndex = 0; windowIndex < numWindows; windowIndex++)
				{
					string sourceName = GetWindowSource(windowIndex);
					if (sourceName.Equals(virtualSourceName, StringComparison.CurrentCultureIgnoreCase))
					{
						isUsed = true;
						windowIndexes.Add(windowIndex);
					}
				}
			}

			return isUsed;
		}

		/// <summary>
		/// For a touring source, the result is true if any underlying source is in use, checked
		/// recursively with the same exclusion list. An Application source qualifies for the window
		/// scan when its Command holds a whole-word token of one of two fixed prefixes followed by
		/// digits, ignoring case, and a layout is present. The scan returns true at the first
		/// non-excluded window showing the source directly or showing a touring source that lists
		/// it. Every other case returns false.
		/// </summary>
		public bool IsChromeOrEdgeSourceUsed(string sourceName, List<int> windowIndexesToExclude = null)
		{
			bool isUsed = false;

			if (windowIndexesToExclude == null)
			{
				windowIndexesToExclude = new List<int>();
			}

			Appliance.SourceSettings sourceSettings;
			GetSourceSettings(sourceName, out sourceSettings);
			if (sourceSettings.Type == Appliance.SourceSettings.SourceType.SourceTouring)
			{
				VirtualSource virtualSource;
				GetVirtualSource(sourceName, out virtualSource);
				foreach (string underlyingSourceName in virtualSource.Sources)
				{
					if (IsChromeOrEdgeSourceUsed(underlyingSourceName, windowIndexesToExclude))
					{
						isUsed = true;
						break;
					}
				}

				return isUsed;
			} 
			else if( sourceSettings.Type == Appliance.SourceSettings.SourceType.Application
			        && Regex.IsMatch(sourceSettings.Command, "(?<!\\w)(chromeusrusr\\d+|edgeusrusr\\d+)(?!\\w)", RegexOptions.IgnoreCase) 
			        && Layout != null) 
			{
				int numWindows = 0;
				Layout.GetNumberOfWindows(out numWindows);
				for (int windowIndex = 0; windowIndex < numWindows; windowIndex++)
				{
					if (!windowIndexesToExclude.Contains(windowIndex))
					{
						string hostedSourceName = GetWindowSource(windowIndex);
						if (hostedSourceName.Equals(sourceName, StringComparison.CurrentCultureIgnoreCase))
						{
							isUsed = true;
							break;
						}
						else
						{
							// sourceSettings is reused for the hosted source, since the target's
							// own settings are no longer needed. Touring sources are looked
							// through only one level here.
							GetSourceSettings(hostedSourceName, out sourceSettings);
							if (sourceSettings.Type == Appliance.SourceSettings.SourceType.SourceTouring)
							{
								VirtualSource virtualSource;
								GetVirtualSource(hostedSourceName, out virtualSource);
								foreach (string underlyingSourceName in virtualSource.Sources)
								{
									if (underlyingSourceName.Equals(sourceName, StringComparison.CurrentCultureIgnoreCase))
									{
										isUsed = true;
										break;
									}
								}
							}
						}
					}
					if (isUsed)
					{
						break;
					}
				}
				return isUsed;
			}

			return isUsed;
		}

		/// <summary>
		/// Picks the source shown in the fewest windows. Candidates are active sources other than
		/// NoSource, except touring sources that list a browser-command application source. Each
		/// window adds one to its source's count, while a browser source found in use is pinned at
		/// Int32.MaxValue so it can never win. For example, counts A=2, B=1, C=0 give C. If no
		/// candidate is below Int32.MaxValue, or there are none, FirstSource is returned.
		/// </summary>
		public string GetNextUnusedSource()
		{
			// The capacity is only a size hint. The SourceCache lock is held while candidates are
			// catalogued, not during the window count.
			Dictionary<string, int> sourceNameToUsageCountMap = new Dictionary<string, int>(SourceCache.Count);
			lock (SourceCache)
			{
				// Catalog what is available
				foreach (KeyValuePair<string, Appliance.SourceSettings> sourceNameAndSettings in SourceCache)
				{
					if (!sourceNameAndSettings.Key.Equals(NoSource, StringComparison.InvariantCultureIgnoreCase) && sourceNameAndSettings.Value.Active)
					{
						if (sourceNameAndSettings.Value.Type != Appliance.SourceSettings.SourceType.SourceTouring)
						{
							sourceNameToUsageCountMap.Add(sourceNameAndSettings.Key, 0);
						}
						else
						{
							// Make sure we don't add chrome sourcetouring
							VirtualSource virtualSource;
							GetVirtualSource(sourceNameAndSettings.Key, out virtualSource);
							bool hasBrowser = false;
							foreach (String sourceName in virtualSource.Sources)
							{
								Appliance.SourceSettings settings;
								GetSourceSettings(sourceName, out settings);
								if (settings.Type == Appliance.SourceSettings.SourceType.Application && Regex.IsMatch(settings.Command, "(?<!\\w)(chromeusrusr\\d+|edgeusrusr\\d+)(?!\\w)", RegexOptions.IgnoreCase))
								{
									hasBrowser = true;
									break;
								}
							}
							if (!hasBrowser)
							{
								sourceNameToUsageCountMap.Add(sourceNameAndSettings.Key, 0);
							}
						}
					}
				}
			}

			// Now count them up
			int numWindows = 0;
			Layout.GetNumberOfWindows(out numWindows);
			for (int windowIndex = 0; windowIndex < numWindows; windowIndex++)
			{
				string windowSourceName = GetWindowSource(windowIndex);
				if (sourceNameToUsageCountMap.ContainsKey(windowSourceName))
				{
					// A browser source shown in a window makes IsChromeOrEdgeSourceUsed true, so
					// its count is pinned rather than incremented. Non-browser sources get false
					// from that call and are counted normally.
					if( IsChromeOrEdgeSourceUsed( windowSourceName ) )
					{
						sourceNameToUsageCountMap[windowSourceName] = Int32.MaxValue;
					}
					else
					{
						sourceNameToUsageCountMap[windowSourceName]++;
					}
				}
				else if (VirtualSources != null
				        && VirtualSources.Items.Exists(item => item.Name == windowSourceName))
				{
					// The window shows a source that is not a candidate, such as an excluded
					// touring source. Any of its underlying candidates that is a browser source in
					// use is pinned to Int32.MaxValue.
					VirtualSource virtualSource = VirtualSources.Items.Find(item => item.Name == windowSourceName);
					// virtual source may have used a browser
					foreach (String sourceName in virtualSource.Sources)
					{
						if (sourceNameToUsageCountMap.ContainsKey(sourceName) && IsChromeOrEdgeSourceUsed(sourceName))
						{
							sourceNameToUsageCountMap[sourceName] = Int32.MaxValue;
						}
					}
				}
			}

			// The strict < against a starting value of Int32.MaxValue means pinned entries are
			// never chosen, and among equal counts the first in dictionary enumeration order is
			// kept.
			int lowestUsageValue = Int32.MaxValue;
			string nextUnusedSourceName = FirstSource;

			foreach (KeyValuePair<string, int> sourceNameAndUsageCount in sourceNameToUsageCountMap)
			{
				if (sourceNameAndUsageCount.Value < lowestUsageValue)
				{
					lowestUsageValue = sourceNameAndUsageCount.Value;
					nextUnusedSourceName = sourceNameAndUsageCount.Key;
				}
			}

			return nextUnusedSourceName;
		}

		/// <summary>
		/// Same build-or-default read as the other cache getters, under the sourceCache lock: an
		/// unknown name gives default settings rather than an exception.
		/// </summary>
		public void GetSourceSettings(string sourceName, out Appliance.SourceSettings settings)
		{
			lock (sourceCache)
			{
				try
				{
					settings = new Appliance.SourceSettings(sourceCache[sourceName]);
				}
				catch
				{
					settings = new Appliance.SourceSettings();
				}
			}
		}
	}
}
