/*
 * Keeps this controller's local picture of the appliance's encoders, audio tracks and audio
 * outputs in step with the appliance and raises change events when that picture moves. The bulk
 * loaders clear a cache dictionary and refill it from the appliance name lists, optionally calling
 * back after each entry. Create, rename, copy and delete go to the appliance first; the cache is
 * changed and an event raised only when the call reports OK. The setters are the exception: they
 * write the cache before contacting the appliance. Each layout window's audio track is stored as
 * window client data on the layout, and the current layout's values are also cached per window
 * index in audioTrackNames.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace NetworkAPI {
	public partial class ApplianceControllerInstance {

		// Encoder Stuff

		public event EventHandler Disconnected;
		public event ConnectionStatusChangedEvent ConnectionStatusChanged;
		public event ConnectionStatusChangedEvent StartingAppliance;

		// GetAllEncodersSettings Networking Steps
		protected virtual void GetEncoderSettings(ref Dictionary<String, Appliance.EncoderSettings> encoderCache, String[] encoderNames, Action action) 
		{
			encoderCache.Clear();
			encoderCache[NoEncoder] = new Appliance.EncoderSettings();

			foreach (var encoderName in encoderNames) 
			{
				Appliance.EncoderSettings settings;
				this.Appliance.GetEncoderSettings(encoderName, out settings);
				encoderCache[encoderName] = settings;

				if (action != null) 
				{
					action();
				}
			}
		}

		protected Appliance.CommandStatus GetAllEncodersSettings(ref Dictionary<String, Appliance.EncoderSettings> encoderCache)
		{
			// The cache is emptied before the bulk request, so on failure it still ends up holding
			// only the NoEncoder placeholder plus whatever allSettings carries.
			encoderCache.Clear();

			Dictionary<String, Appliance.EncoderSettings> allSettings = null;
			var commandStatus = this.Appliance.GetAllEncodersSettings(out allSettings);
			encoderCache[NoEncoder] = new Appliance.EncoderSettings();

			foreach (var entry in allSettings)
			{
				encoderCache.Add(entry.Key, entry.Value);
			}
			return commandStatus;
		}

		protected Appliance.CommandStatus GetAllEncodersSettings(ref Dictionary<String, Appliance.EncoderSettings> encoderCache, String[] encoderNames)
		{
			return GetAllEncodersSettings(ref encoderCache, encoderNames, null);
		} // GetAllEncodersSettings Networking Steps

		/// <summary>
		/// Names equal to NoEncoder are skipped because the placeholder is already in place. A
		/// failed fetch leaves that name out of the cache, and the returned status is the last
		/// failure seen, or OK if none failed. action runs once per encoder actually cached.
		/// </summary>
		protected virtual Appliance.CommandStatus GetAllEncodersSettings(ref Dictionary<String, Appliance.EncoderSettings> encoderCache, String[] encoderNames, Action action) {
			var commandStatus = Appliance.CommandStatus.OK;

			encoderCache.Clear();
			encoderCache[NoEncoder] = new Appliance.EncoderSettings();

			foreach (var encoderName in encoderNames) {
				if (encoderName != NoEncoder) {
					Appliance.EncoderSettings settings;
					var result = this.Appliance.GetEncoderSettings(encoderName, out settings);
					if (result != Appliance.CommandStatus.OK) {
						commandStatus = result;  // ignore failures, simply skip the item.
					}
					else {
						encoderCache[encoderName] = settings;

						if (action != null) {
							action();
						}
					}
				}
			}
			return commandStatus;
		}

		protected virtual Appliance.CommandStatus GetAdjustedEncoderList(out String[] applianceEncoders) {
			string[] encoders = null;
			// NotFound is treated as an empty list rather than an error. The names are sorted and
			// NoEncoder is put first, e.g. ["B","A"] becomes [NoEncoder,"A","B"]. Any other status
			// passes the raw array through unchanged, possibly null.
			var anyResult = appliance.GetEncoderNames(out encoders);

			if (anyResult == Appliance.CommandStatus.OK || anyResult == Appliance.CommandStatus.NotFound) {
				List<string> adjustedList = new List<string>();

				if (encoders != null) {
					adjustedList.AddRange(encoders);
				}

				adjustedList.Sort();
				adjustedList.Insert(0, NoEncoder);
				applianceEncoders = adjustedList.ToArray();
			}
			else {
				applianceEncoders = encoders;
			}

			return anyResult;
		}

		protected virtual void RaiseEncoderListChanged(EventArgs args) {
			if (this.EncoderListChanged != null) {
				this.EncoderListChanged(this, args);
			}
		}

		/// <summary>
		/// The getter hands out the live dictionary, not a copy. Assigning a new dictionary always
		/// raises EncoderListChanged.
		/// </summary>
		public Dictionary<String, Appliance.EncoderSettings> EncoderCache {
			get {
				return encoderCache;
			}
			set {
				encoderCache = value;
				this.RaiseEncoderListChanged(new EventArgs());
			}
		}

		public virtual Appliance.CommandStatus CreateEncoder(string encoderName, string sourceName, Rectangle desktopRegion) {
			// Return immediately if there is no encoder.
			var commandStatus = this.Capabilities.IsSupported(Appliance.Capability.Encoder);
			if (commandStatus != Appliance.CommandStatus.OK) {
				return commandStatus;
			}

			// An empty, whitespace or "Desktop" source means capturing a screen region. Any other
			// name creates an encoder bound to that named source.
			if (String.IsNullOrWhiteSpace(sourceName) || sourceName == "Desktop") {
				// An all-zero rectangle asks for an automatic region. The first monitor is the
				// default, but a monitor whose top-left corner is (0,0) wins if one exists. If the
				// monitor query fails or returns none, a 1280 by 720 region at the origin is used.
				if (desktopRegion.Left == 0 && desktopRegion.Top == 0 && desktopRegion.Right == 0 && desktopRegion.Bottom == 0) {
					List<Rectangle> monitorPositions;
					commandStatus = appliance.GetMonitorPositions(out monitorPositions);
					if (commandStatus == Appliance.CommandStatus.OK && monitorPositions != null &&
						monitorPositions.Count > 0) {
						// Use the first monitor position as a base.
						Rectangle baseMonitor = monitorPositions[0];
						desktopRegion = new Rectangle(
							baseMonitor.X,
							monitorPositions[0].Y,
							monitorPositions[0].Width,
							monitorPositions[0].Height);

						for (int monitorIndex = 0; monitorIndex < monitorPositions.Count; ++monitorIndex) {
							// Take the monitor position at (x,y) = (0,0) as the desired.
							if (monitorPositions[monitorIndex].Top == 0 &&
								monitorPositions[monitorIndex].Left == 0) {
								desktopRegion = new Rectangle(monitorPositions[monitorIndex].X,
									monitorPositions[monitorIndex].Y,
									monitorPositions[monitorIndex].Width,
									monitorPositions[monitorIndex].Height);
								break;
							}
						}
					}
					else {
						desktopRegion = new Rectangle(0, 0, 1280, 720);
					}
				}
				commandStatus = this.Appliance.CreateEncoder(encoderName, desktopRegion);
			}
			else {
				commandStatus = this.Appliance.CreateEncoder(encoderName, sourceName);
			}

			if (commandStatus == Appliance.CommandStatus.OK) {
				Appliance.EncoderSettings newSettings = new Appliance.EncoderSettings();
				// The region is stored as left, top, right, bottom strings; e.g. a (0,0) monitor
				// of 1920x1080 gives "0","0","1920","1080". Desktop encoders use the default frame
				// rate, while source encoders take theirs from the source capture rate.
				if (String.IsNullOrWhiteSpace(sourceName) || sourceName == "Desktop") {
					newSettings.Region = new Appliance.EncoderSettings.EncoderRegion(
							desktopRegion.Left.ToString(),
							desktopRegion.Top.ToString(),
							desktopRegion.Right.ToString(),
							desktopRegion.Bottom.ToString());
					newSettings.FrameRate = Appliance.EncoderSettings.EncoderFrameRate.Enc_Default;
				}
				else {
					Appliance.Source source = new Appliance.Source(this.appliance, sourceName);
					Appliance.SourceSettings sourceSettings = new Appliance.SourceSettings();
					source.GetSettings(out sourceSettings);
					newSettings.FrameRate = this.ConvertFrameRateToEncoderFrameRate(sourceSettings.CaptureRate);
				}

				commandStatus = this.Appliance.SetEncoderSettings(encoderName, ref newSettings);
				// After the settings are applied, they are read back so the cache holds the
				// appliance's own view. If applying fails, the new encoder is deleted and the
				// failing status is returned.
				if (commandStatus == Appliance.CommandStatus.OK) {
					Appliance.EncoderSettings specSettings = null;
					commandStatus = this.Appliance.GetEncoderSettings(encoderName, out specSettings);
					if (commandStatus == Appliance.CommandStatus.OK)
					{
						this.encoderCache[encoderName] = specSettings;
						this.RaiseEncoderListChanged(new EventArgs());
					}
				}
				else {
					// Undo creation process
					this.Appliance.DeleteEncoder(encoderName);
				}
			}
			return commandStatus;
		}

		public virtual Appliance.CommandStatus RenameEncoder(string originalEncoderName, string newEncoderName) {
			Appliance.Encoder encoder = null;
			var commandStatus = appliance.GetEncoder(originalEncoderName, out encoder);
			if (commandStatus == Appliance.CommandStatus.OK && encoder != null) {
				commandStatus = encoder.Rename(newEncoderName);
				if (commandStatus == Appliance.CommandStatus.OK)
				{
					// The same settings object moves to the new key with its EncoderName updated,
					// and the old key is then dropped. The cache is only touched after the
					// appliance rename succeeds.
					encoderCache[newEncoderName] = encoderCache[originalEncoderName];
					encoderCache[newEncoderName].EncoderName = newEncoderName;
					encoderCache.Remove(originalEncoderName);
					this.RaiseEncoderListChanged(new EventArgs());
				}
			}
			return commandStatus;
		}

		public virtual Appliance.CommandStatus CopyEncoder(string originalEncoderName, string newEncoderName)
		{
			using (new NetworkActivity(this))
			{
				var commandStatus = Appliance.CommandStatus.UnknownError;
				Appliance.EncoderSettings settings = null;
				Appliance.Encoder encoder = null;

				// The settings are a copy from the cache, so changing State and EncoderName does
				// not alter the original encoder's cached entry. The copy is forced inactive.
				this.GetEncoderSettings(originalEncoderName, out settings);
				settings.State = Appliance.EncoderSettings.EncodingState.Enc_Inactive;

				if (settings != null)
				{
					settings.EncoderName = newEncoderName;
					// Passing an empty rectangle lets desktop copies get an automatic region. The
					// copied settings applied afterwards then overwrite what creation set.
					commandStatus = this.CreateEncoder(newEncoderName, settings.SourceName, new Rectangle());
				}

				// A failed create is returned as it is, so no existing encoder of that name is overwritten.
				if (commandStatus == Appliance.CommandStatus.OK)
					commandStatus = this.Appliance.GetEncoder(newEncoderName, out encoder);
				if (commandStatus == Appliance.CommandStatus.OK && encoder != null)
				{
					commandStatus = this.SetEncoderSettings(newEncoderName, settings);
					if (commandStatus == Appliance.CommandStatus.OK)
					{
						this.RaiseEncoderListChanged(new EventArgs());
					}
				}

				return commandStatus;
			}
		}

		public virtual Appliance.CommandStatus DeleteEncoder(string encoderName)
		{
			using (new NetworkActivity(this))
			{
				var commandStatus = Appliance.CommandStatus.UnknownError;

				// The cache lock is held across the appliance call. EncoderListChanged fires only
				// if the cache actually held that name.
				lock (encoderCache)
				{
					commandStatus = this.Appliance.DeleteEncoder(encoderName);
					if (commandStatus == Appliance.CommandStatus.OK)
					{
						if (encoderCache.Remove(encoderName))
						{
							this.RaiseEncoderListChanged(new EventArgs());
						}
					}
				}
				return commandStatus;
			}
		}

		/// <summary>
		/// Returns a copy built from the cached entry so callers cannot change the cache through
		/// it. Any exception, such as a missing key, yields default settings instead.
		/// </summary>
		public void GetEncoderSettings(string encoderName, out Appliance.EncoderSettings settings) {
			lock (this.encoderCache) {
				try {
					settings = new Appliance.EncoderSettings(this.encoderCache[encoderName]);
				}
				catch {// key may not be present
					settings = new Appliance.EncoderSettings();
				}
			}
		}

		public virtual Appliance.CommandStatus SetEncoderSettings(string encoderName, Appliance.EncoderSettings settings) {
			var commandStatus = Appliance.CommandStatus.UnknownError;

			// The cache takes the new settings before the appliance is contacted, so it keeps them
			// even if the lookup or the push fails. If the lookup reports OK but returns no
			// encoder, OK is returned without pushing anything.
			lock (encoderCache)
			{
				this.encoderCache[encoderName] = settings;
			}
			
			Appliance.Encoder specEncoder;
			commandStatus = this.Appliance.GetEncoder(encoderName, out specEncoder);
			if (commandStatus == Appliance.CommandStatus.OK && specEncoder != null) {
				commandStatus = specEncoder.SetSettings(settings);
			}

			return commandStatus;
		}

		public string GetNewEncoderName(String baseName) {
			// Any trailing " (n)" suffix is removed first. Candidates are then tried as the base
			// name alone, then with " (1)", " (2)" and so on until a name is unused. E.g. "Enc
			// (2)" with "Enc" and "Enc (1)" taken returns "Enc (2)".
			Regex regEx = new Regex(" \\(\\d+\\)$");

			StringBuilder pattern = new StringBuilder(regEx.Replace(baseName, String.Empty));

			StringBuilder newName = new StringBuilder();

			int index = 0;

			do {
				newName.Clear();
				newName.Append(pattern);

				if (index > 0) {
					newName.Append(" (" + index.ToString() + ")");
				}

				index++;
			} while (this.DoesEncoderAlreadyExist(newName.ToString()));

			return newName.ToString();
		}

		public bool DoesEncoderAlreadyExist(String name) {
			// The match ignores case using the current culture, so "enc" counts as existing when
			// "Enc" does.
			return -1 != Array.FindIndex(this.EncoderNames, encoderName => encoderName.Equals(name, StringComparison.CurrentCultureIgnoreCase));
		}

		/// <summary>
		/// Capture rates map down to the nearest listed encoder rate, e.g. 29 gives 25fps and 48
		/// gives 30fps. Values above 60, below 10, or anywhere the ranges leave uncovered stay at
		/// the default.
		/// </summary>
		public Appliance.EncoderSettings.EncoderFrameRate ConvertFrameRateToEncoderFrameRate(int sourceFrameRate) {
			Appliance.EncoderSettings.EncoderFrameRate convertedFrameRate = Appliance.EncoderSettings.EncoderFrameRate.Enc_Default;

			if (59 <= sourceFrameRate && sourceFrameRate <= 60) {
				convertedFrameRate = Appliance.EncoderSettings.EncoderFrameRate.Enc_60fps;
			}
			else if (50 <= sourceFrameRate && sourceFrameRate <= 58) {
				convertedFrameRate = Appliance.EncoderSettings.EncoderFrameRate.Enc_50fps;
			}
			else if (30 <= sourceFrameRate && sourceFrameRate <= 49) {
				convertedFrameRate = Appliance.EncoderSettings.EncoderFrameRate.Enc_30fps;
			}
			else if (25 <= sourceFrameRate && sourceFrameRate <= 29) {
				convertedFrameRate = Appliance.EncoderSettings.EncoderFrameRate.Enc_25fps;
			}
			else if (sourceFrameRate == 24) {
				convertedFrameRate = Appliance.EncoderSettings.EncoderFrameRate.Enc_24fps;
			}
			else if (15 <= sourceFrameRate && sourceFrameRate <= 23) {
				convertedFrameRate = Appliance.EncoderSettings.EncoderFrameRate.Enc_15fps;
			}
			else if (10 <= sourceFrameRate && sourceFrameRate <= 14) {
				convertedFrameRate = Appliance.EncoderSettings.EncoderFrameRate.Enc_10fps;
			}

			return convertedFrameRate;
		}

		public virtual Appliance.CommandStatus DeleteAudioTrack(string audioTrackName)
		{
			using (new NetworkActivity(this))
			{
				var commandStatus = Appliance.CommandStatus.UnknownError;

				lock (audioTrackCache)
				{
					// Unlike DeleteEncoder, the list-changed event fires after any successful
					// appliance delete, even if the cache had no entry.
					commandStatus = Appliance.DeleteAudioTrack(audioTrackName);
					if (commandStatus == Appliance.CommandStatus.OK)
					{
						audioTrackCache.Remove(audioTrackName);
						this.RaiseAudioTrackListChanged(new EventArgs());
					}
				}
				return commandStatus;
			}
		}

		/// <summary>
		/// Works like the encoder getter: the caller receives a copy, and a missing key or any
		/// other exception gives default settings.
		/// </summary>
		public void GetAudioTrackSettings(string audioTrackName, out Appliance.AudioTrackSettings settings)
		{
			lock (audioTrackCache)
			{
				try
				{
					settings = new Appliance.AudioTrackSettings(audioTrackCache[audioTrackName]);
				}
				catch
				{
					settings = new Appliance.AudioTrackSettings();
				}
			}
		}

		public virtual Appliance.CommandStatus SetAudioTrackSettings(string audioTrackName, Appliance.AudioTrackSettings settings)
		{
			var commandStatus = Appliance.CommandStatus.UnknownError;

			lock (audioTrackCache)
			{
				// As with encoders, the cache is written before the appliance is contacted. When
				// the source is virtual, the status stays the one returned by GetAudioTrack.
				audioTrackCache[audioTrackName] = settings;
			}

			commandStatus = Appliance.GetAudioTrack(audioTrackName, out var audioTrack);
			if (commandStatus == Appliance.CommandStatus.OK && audioTrack != null)
			{
				// The appliance track is updated only when the source is not a virtual source and
				// a track name is set; the track's own schedule items are cleared, the layout's are kept.
				GetVirtualSource(settings.SourceName, out var vSource);
				if (vSource == null)
				{
					audioTrack.DeleteAllScheduleItems();
					if (!string.IsNullOrEmpty(settings.AudioTrackName))
					{
						commandStatus = audioTrack.SetSettings(settings);
					}
				}
			}

			return commandStatus;
		}

		public int GetNextUnusedAudioTrackIndex(string layoutName, string sourceName)
		{
			var index = 1;
			
			var audioTrackIndexes = new List<int>();
			// Track names are expected to follow the pattern prefix + layout + "_" + source + "_"
			// + number. Suffixes that are not integers are ignored. The result is the smallest
			// positive integer not yet taken; e.g. used 1, 2 and 4 return 3.
			var prefix = $"{MCAudioTrackNamePrefix}{layoutName}_{sourceName}_";
			foreach (var trackName in this.AudioTrackNames)
			{
				if (trackName.StartsWith(prefix))
				{
					var audioTrackIndex = trackName.Substring(prefix.Length);
					var trackNumber = -1;
					if (Int32.TryParse(audioTrackIndex, out trackNumber))
					{
						audioTrackIndexes.Add(trackNumber);
					}
				}
			}

			audioTrackIndexes.Sort();

			while (true)
			{
				if (!audioTrackIndexes.Contains(index))
				{
					return index;
				}
				else
				{
					index++;
				}
			}
			
		} // GetNextUnusedAudioTrackIndex

		public void CopyLayoutAudioTracks(string originalName, string newName)
		{
			this.Appliance.GetLayout(originalName, out var originalLayout);
			this.Appliance.GetLayout(newName, out var newLayout);

			originalLayout.GetNumberOfWindows(out var windowCount);

			var layoutAudioTracks = new List<string>();
			// Each window of the original layout that has a track gets a new track named for the
			// new layout, e.g. the next unused number for newName and the source. The new track is
			// created on the appliance, given the copied settings and assigned to the same window
			// index in the new layout.
			for (var index = 0; index < windowCount; ++index)
			{
				var audioTrackName = this.GetWindowClientAudioTrackName(index, originalLayout);
				if (!string.IsNullOrEmpty(audioTrackName))
				{
					this.GetAudioTrackSettings(audioTrackName, out var trackSettings);
					var newTrackSettings = new Appliance.AudioTrackSettings(trackSettings);
					newTrackSettings.AudioTrackName = $"{MCAudioTrackNamePrefix}{newName}_{newTrackSettings.SourceName}_{this.GetNextUnusedAudioTrackIndex(newName, newTrackSettings.SourceName)}";

					this.CreateAudioTrack(newTrackSettings.AudioTrackName);
					var commandStatus = this.SetAudioTrackSettings(newTrackSettings.AudioTrackName, newTrackSettings);

					this.SetWindowClientAudioTrackName(index, newTrackSettings.AudioTrackName, newLayout);

					// Only tracks whose settings were applied with OK go into the list, and
					// duplicates are skipped. That list then replaces the new layout's audio track
					// list.
					if (commandStatus == Appliance.CommandStatus.OK && !layoutAudioTracks.Contains(newTrackSettings.AudioTrackName))
					{
						layoutAudioTracks.Add(newTrackSettings.AudioTrackName);
					}
				}
			}

			newLayout.SetAudioTracks(layoutAudioTracks);
		}

		public void ClearLayoutAudioTracks()
		{
			// Works on the current layout and uses the window count returned with it.
			this.Appliance.GetLayoutAndWindows(LayoutName, out var layout, out var windows);

			var layoutAudioTracks = new List<string>();
			this.Layout.GetLayoutAudioTracks(out layoutAudioTracks);

			for (var index = 0; index < windows.Count; index++)
			{
				var audioTrackName = this.GetWindowClientAudioTrackName(index);
				this.GetAudioTrackSettings(audioTrackName, out var trackSettings);
				// Only tracks whose name starts with the prefix are deleted from the appliance.
				// Every window's track is removed from the layout list and its client data is
				// cleared.
				if (trackSettings.AudioTrackName.StartsWith(MCAudioTrackNamePrefix))
				{
					this.DeleteAudioTrack(trackSettings.AudioTrackName);
				}
				layoutAudioTracks.Remove(trackSettings.AudioTrackName);
				this.DeleteWindowClientAudio(index);
			}
			this.Layout.SetAudioTracks(layoutAudioTracks);
		}

		public string GetWindowClientAudioTrackName(int windowIndex, Appliance.Layout layout = null)
		{
			var audioTrackName = string.Empty;

			// A null layout, or one named like the current layout, uses the per-window cache,
			// which is filled on first read from the window client data. Other layouts are read
			// directly each time and nothing is cached.
			if (layout == null || this.Layout.Name == layout.Name)
			{
				if (!audioTrackNames.ContainsKey(windowIndex))
				{
					this.Layout.GetWindowClientData(windowIndex, ClientName, AudioTrackName, out audioTrackName);
					audioTrackNames[windowIndex] = audioTrackName;
				}

				return audioTrackNames[windowIndex];
			}

			layout.GetWindowClientData(windowIndex, ClientName, AudioTrackName, out audioTrackName);
			return audioTrackName;
		}

		public void SetWindowClientAudioTrackName(int windowIndex, string audioTrackName, Appliance.Layout layout = null)
		{
			var currentAudioTrackName = string.Empty;

			if (layout == null || this.Layout.Name == layout.Name)
			{
				var commandStatus = this.Layout.GetWindowClientData(windowIndex, ClientName, AudioTrackName, out currentAudioTrackName);
				// The value is written only when the window has none (NotFound or InvalidIndex) or
				// holds a different name. Other statuses skip the write. Only the current layout
				// updates the per-window cache and raises AudioTrackMapChanged.
				if (commandStatus == Appliance.CommandStatus.NotFound || commandStatus == Appliance.CommandStatus.InvalidIndex || (commandStatus == Appliance.CommandStatus.OK && currentAudioTrackName != audioTrackName))
				{
					this.Layout.SetWindowClientData(windowIndex, ClientName, AudioTrackName, audioTrackName, false);
					audioTrackNames[windowIndex] = audioTrackName;

					if (this.AudioTrackMapChanged != null)
					{
						this.AudioTrackMapChanged(this, new EventArgs());
					}
				}
			}
			else
			{
				var commandStatus = layout.GetWindowClientData(windowIndex, ClientName, AudioTrackName, out currentAudioTrackName);
				if (commandStatus == Appliance.CommandStatus.NotFound || commandStatus == Appliance.CommandStatus.InvalidIndex || (commandStatus == Appliance.CommandStatus.OK && currentAudioTrackName != audioTrackName))
				{
					layout.SetWindowClientData(windowIndex, ClientName, AudioTrackName, audioTrackName, false);
				}
			}
		}

		public void DeleteWindowClientAudio(int windowIndex, Appliance.Layout layout = null)
		{
			var commandStatus = Appliance.CommandStatus.OK;

			if (layout == null || this.Layout.Name == layout.Name)
			{
				commandStatus = this.Layout.DeleteWindowClientData(windowIndex, ClientName, AudioTrackName);
				var dataRemoved = audioTrackNames.Remove(windowIndex);
				// The event fires if either the appliance deletion reported OK or the per-window
				// cache held an entry for that index.
				if (this.AudioTrackMapChanged != null && (commandStatus == Appliance.CommandStatus.OK || dataRemoved))
				{
					this.AudioTrackMapChanged(this, new EventArgs());
				}
			}
			else
			{
				commandStatus = layout.DeleteWindowClientData(windowIndex, ClientName, AudioTrackName);
			}
		}

		public void SyncToWindowClientAudio()
		{
			// Rebuilds the per-window cache from the current layout for indexes 0 to WindowsCount
			// - 1.
			this.audioTrackNames.Clear();

			for (var windowIndex = 0; windowIndex < WindowsCount; ++windowIndex)
			{
				this.GetWindowClientAudioTrackName(windowIndex);
			}
		}

		// GetAllAudioTracksSettings Networking Steps
		protected virtual void GetAudioTrackSettings(
			ref Dictionary<string, Appliance.AudioTrackSettings> audioTrackCache,
			string[] audioTrackNames,
			Action action)
		{
			audioTrackCache.Clear();

			if (audioTrackNames == null)
			{
				return;
			}

			foreach (var audioTrackName in audioTrackNames)
			{
				Appliance.GetAudioTrackSettings(audioTrackName, out var settings);

				// Keys are compared ignoring case. When the instance cache names a virtual source
				// for this track, that source name replaces the one the appliance reported. Note
				// that this reads the instance field, while writes go to the parameter.
				if(this.audioTrackCache.Keys.ToArray().Contains(audioTrackName, StringComparer.InvariantCultureIgnoreCase))
				{
					var virtualSourceName = this.audioTrackCache[audioTrackName].SourceName;
					if (!string.IsNullOrEmpty(virtualSourceName) && this.IsSourceVirtual(virtualSourceName))
					{
						settings.SourceName = virtualSourceName;
					}
				}
				audioTrackCache[audioTrackName] = settings;

				if (action != null)
				{
					action();
				}
			}
		}

		protected Appliance.CommandStatus GetAllAudioTracksSettings(ref Dictionary<string, Appliance.AudioTrackSettings> audioTrackCache, string[] audioTrackNames)
		{
			return GetAllAudioTracksSettings(ref audioTrackCache, audioTrackNames, null);
		} // GetAllAudioTracksSettings Networking Steps

		/// <summary>
		/// A null name list returns OK with an empty cache. Failed fetches are left out, the last
		/// failure is returned, and action runs only after entries that were cached.
		/// </summary>
		protected virtual Appliance.CommandStatus GetAllAudioTracksSettings(
			ref Dictionary<string, Appliance.AudioTrackSettings> audioTrackCache,
			string[] audioTrackNames,
			Action action)
		{
			var commandStatus = Appliance.CommandStatus.OK;

			audioTrackCache.Clear();

			if (audioTrackNames == null)
			{
				return commandStatus;
			}

			foreach (var audioTrackName in audioTrackNames)
			{
				var result = Appliance.GetAudioTrackSettings(audioTrackName, out var settings);
				if (result != Appliance.CommandStatus.OK)
				{
					commandStatus = result; // ignore failures, simply skip the item.
				}
				else
				{
					if (this.audioTrackCache.Keys.ToArray().Contains(audioTrackName, StringComparer.InvariantCultureIgnoreCase))
					{
						var virtualSourceName = this.audioTrackCache[audioTrackName].SourceName;
						if (!string.IsNullOrEmpty(virtualSourceName) && this.IsSourceVirtual(virtualSourceName))
						{
							settings.SourceName = virtualSourceName;
						}
					}
					audioTrackCache[audioTrackName] = settings;

					if (action != null)
					{
						action();
					}
				}
			}
			return commandStatus;
		}

		protected virtual Appliance.CommandStatus GetAdjustedAudioTrackList(out string[] applianceAudioTracks)
		{
			string[] audioTracks = null;
			// Same handling as the encoder list, but without a NoEncoder entry: NotFound becomes
			// an empty sorted array, and other failures pass through the raw array.
			var anyResult = this.appliance.GetAudioTrackNames(out audioTracks);

			if (anyResult == Appliance.CommandStatus.OK || anyResult == Appliance.CommandStatus.NotFound)
			{
				List<string> adjustedList = new List<string>();

				if (audioTracks != null)
				{
					adjustedList.AddRange(audioTracks);
				}

				adjustedList.Sort();
				applianceAudioTracks = adjustedList.ToArray();
			}
			else
			{
				applianceAudioTracks = audioTracks;
			}

			return anyResult;
		}

		protected virtual void RaiseAudioTrackListChanged(EventArgs args)
		{
			if (this.AudioTrackListChanged != null)
			{
				this.AudioTrackListChanged(this, args);
			}
		}

		protected Appliance.CommandStatus GetAllAudioOutputs(ref Dictionary<int, string> audioOutputCache)
		{
			// The cache is cleared even when the request fails. Indexes and descriptors are paired
			// position by position.
			audioOutputCache.Clear();

			var commandStatus = GetAllAudioOutputs(out var indexes, out var descriptors);
			if (indexes != null && descriptors != null)
			{
				for (var index = 0; index < indexes.Length; ++index)
				{
					audioOutputCache.Add(indexes[index], descriptors[index]);
				}
			}
			return commandStatus;
		}

		public Appliance.CommandStatus GetAllAudioOutputs(out int[] audioOutputIndexes, out string[] audioOutputDescriptors)
		{
			audioOutputIndexes = null;
			audioOutputDescriptors = null;

			string[] audioOutputs = null;
			var commandStatus = this.Appliance.GetAudioOutputs(out audioOutputs);

			// Both outputs stay null unless the request is OK and returns at least one entry.
			if (commandStatus == Appliance.CommandStatus.OK && audioOutputs != null && audioOutputs.Length > 0)
			{
				var indexList = new List<int>(audioOutputs.Length);
				var descriptorList = new List<string>(audioOutputs.Length);

				foreach (var audioOutput in audioOutputs)
				{
					// Each entry is split at its first space into a number and a description, e.g.
					// "2 Line Out" gives 2 and "Line Out".
					var separatorIndex = audioOutput.IndexOf(' ');
					var index = Convert.ToInt32(audioOutput.Substring(0, separatorIndex));
					var desc = audioOutput.Substring(separatorIndex + 1);

					indexList.Add(index);
					descriptorList.Add(desc);
				}

				audioOutputIndexes = indexList.ToArray();
				audioOutputDescriptors = descriptorList.ToArray();
			}

			return commandStatus;
		}

		protected virtual void RaiseAudioOutputListChanged(EventArgs args)
		{
			if (this.AudioOutputListChanged != null)
			{
				this.AudioOutputListChanged(this, args);
			}
		}

		protected void UpdateAudioTracksOnSourceDeletion(string sourceName)
		{
			this.Appliance.GetLayouts(out var layoutNames);
			foreach (var layoutName in layoutNames)
			{
				this.Appliance.GetLayout(layoutName, out Appliance.Layout layout);
				layout.GetNumberOfWindows(out var windowCount);
				layout.GetLayoutAudioTracks(out var audioTrackList);
				var trackListRemovedItem = false;

				// In every layout, each window whose track's source matches the deleted source,
				// ignoring case, loses its window client data. The track is removed from the
				// layout's track list and, if its name has the prefix, deleted from the appliance.
				for (int index = 0; index < windowCount; index++)
				{
					var audioTrackName = this.GetWindowClientAudioTrackName(index, layout);
					this.GetAudioTrackSettings(audioTrackName, out var settings);
					if (settings.SourceName.Equals(sourceName, StringComparison.CurrentCultureIgnoreCase))
					{
						if (settings.AudioTrackName.StartsWith(MCAudioTrackNamePrefix))
						{
							this.DeleteAudioTrack(settings.AudioTrackName);
						}
						if (audioTrackList.Remove(settings.AudioTrackName))
						{
							trackListRemovedItem = true;
						}
						this.DeleteWindowClientAudio(index, layout);
					}
				}

				// The layout's track list is written back only when something was actually removed
				// from it.
				if (trackListRemovedItem)
				{
					layout.SetAudioTracks(audioTrackList);
				}
			}
		}
	}
}
