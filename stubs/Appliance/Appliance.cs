// Stand-in for the video-wall appliance and its API (NetworkAPI.Appliance, NetworkAPI.TriState).
// The real device and its library can't be had here. This one runs in process, keeps the
// device's state in memory and acts on it: no network and no wire protocol. Its configuration
// (password, start result, role, wall geometry, sources, audio outputs, capabilities) is given
// through its constructor and settable members.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;

namespace NetworkAPI
{
    /// <summary>
    /// What the device answers for a capability it does not have.
    /// </summary>
    public static class TriState
    {
        public const Appliance.CommandStatus False = Appliance.CommandStatus.NotSupported;
    }

    public partial class Appliance
    {
        #region Types

        public enum CommandStatus
        {
            OK = 0,
            Success = OK,
            UnknownError,
            NotFound,
            InvalidIndex,
            NotSupported,
            InvalidPassword,
            UnableToConnect,
            ConnectionCanceled,
            Blocked,
            DisplaySettingsError,
            BezelManagementPreparationError,
            StartFailedDueToDevice,
            FileDestinationAlreadyExists,
        }

        public static class ErrorCode
        {
            public const CommandStatus NO_ERROR = CommandStatus.OK;
        }

        public enum ConnectionType { Default }

        public enum Capability
        {
            Audio,
            AudioTracks_Multiple_Outputs,
            Base_Scheduler,
            ControllerClientData,
            Encoder,
            Recording,
            RTSPServer,
            Source_IPSource_GpuDecode,
            StreamingServer_SRT,
            Window_Zindex,
        }

        public enum KeyState { Down, Up }

        public enum BlendingType { Solid, SrcColorKey }

        public enum ScalingFiltering { Default, Smooth, Sharp }

        public class NetworkAPICapabilities
        {
            private readonly Appliance appliance;

            public NetworkAPICapabilities(Appliance appliance)
            {
                this.appliance = appliance;
            }

            public CommandStatus IsSupported(Capability capability)
            {
                return appliance.UnsupportedCapabilities.Contains(capability) ? TriState.False : CommandStatus.OK;
            }

            public CommandStatus IsSupported_Base_Scheduler
            {
                get { return IsSupported(Capability.Base_Scheduler); }
            }
        }

        public class SourceSettings
        {
            public enum SourceType { Undefined, Input, IPSource, Application, HTML, SourceTouring }

            public enum StreamState { Stopped, Playing, Paused }

            public SourceSettings() { }

            public SourceSettings(SourceSettings other)
            {
                Type = other.Type;
                State = other.State;
                Active = other.Active;
                Width = other.Width;
                Height = other.Height;
                CaptureRate = other.CaptureRate;
                Command = other.Command;
                Passphrase = other.Passphrase;
                IsDecodeUsingGpu = other.IsDecodeUsingGpu;
                AudioTrack = other.AudioTrack;
            }

            public SourceType Type { get; set; }
            public StreamState State { get; set; }
            public bool Active { get; set; }
            public int Width { get; set; }
            public int Height { get; set; }
            public int CaptureRate { get; set; }
            public string Command { get; set; } = string.Empty;
            public string Passphrase { get; set; } = string.Empty;
            public bool IsDecodeUsingGpu { get; set; }
            public bool AudioTrack { get; set; }
        }

        public class EncoderSettings
        {
            public enum EncoderFrameRate { Enc_Default, Enc_10fps, Enc_15fps, Enc_24fps, Enc_25fps, Enc_30fps, Enc_50fps, Enc_60fps }

            public enum EncodingState { Enc_Inactive, Enc_Active }

            public class EncoderRegion
            {
                public EncoderRegion(string left, string top, string right, string bottom)
                {
                    Left = left;
                    Top = top;
                    Right = right;
                    Bottom = bottom;
                }

                public string Left { get; }
                public string Top { get; }
                public string Right { get; }
                public string Bottom { get; }
            }

            public EncoderSettings() { }

            public EncoderSettings(EncoderSettings other)
            {
                EncoderName = other.EncoderName;
                SourceName = other.SourceName;
                Region = other.Region;
                FrameRate = other.FrameRate;
                State = other.State;
            }

            public string EncoderName { get; set; } = string.Empty;
            public string SourceName { get; set; } = string.Empty;
            public EncoderRegion Region { get; set; }
            public EncoderFrameRate FrameRate { get; set; }
            public EncodingState State { get; set; }
        }

        public class AudioEncoderSettings
        {
            public enum AacEncoderStateAudio { Aac_Inactive, Aac_Active }

            public AudioEncoderSettings() { }

            public AudioEncoderSettings(AudioEncoderSettings other)
            {
                AudioEncoderName = other.AudioEncoderName;
                SourceName = other.SourceName;
                State = other.State;
            }

            public string AudioEncoderName { get; set; } = string.Empty;
            public string SourceName { get; set; } = string.Empty;
            public AacEncoderStateAudio State { get; set; }
        }

        public class AudioTrackSettings
        {
            public AudioTrackSettings() { }

            public AudioTrackSettings(AudioTrackSettings other)
            {
                AudioTrackName = other.AudioTrackName;
                SourceName = other.SourceName;
            }

            public string AudioTrackName { get; set; } = string.Empty;
            public string SourceName { get; set; } = string.Empty;
        }

        public class RecordingSettings
        {
            public enum RecordingState { Rec_Inactive, Rec_Active }

            public RecordingSettings() { }

            public RecordingSettings(RecordingSettings other)
            {
                RecordingName = other.RecordingName;
                EncoderSettings = new EncoderSettings(other.EncoderSettings);
                FilePath = other.FilePath;
                FileName = other.FileName;
                Username = other.Username;
                Password = other.Password;
                State = other.State;
            }

            public string RecordingName { get; set; } = string.Empty;
            public EncoderSettings EncoderSettings { get; set; } = new EncoderSettings();
            public string FilePath { get; set; } = string.Empty;
            public string FileName { get; set; } = string.Empty;
            public string Username { get; set; } = string.Empty;
            public string Password { get; set; } = string.Empty;
            public RecordingState State { get; set; }
        }

        public class RtspServerSettings
        {
            public enum RtspServerState { Rtsp_Inactive, Rtsp_Active }

            public RtspServerSettings() { }

            public RtspServerSettings(RtspServerSettings other)
            {
                RtspServerName = other.RtspServerName;
                EncoderSettings = new EncoderSettings(other.EncoderSettings);
                AudioEncoderSettings = other.AudioEncoderSettings == null ? null : new AudioEncoderSettings(other.AudioEncoderSettings);
                Suffix = other.Suffix;
                DynamicBasePort = other.DynamicBasePort;
                BasePort = other.BasePort;
                State = other.State;
                URL = other.URL;
            }

            public string RtspServerName { get; set; } = string.Empty;
            public EncoderSettings EncoderSettings { get; set; } = new EncoderSettings();
            public AudioEncoderSettings AudioEncoderSettings { get; set; }
            public string Suffix { get; set; } = string.Empty;
            public bool DynamicBasePort { get; set; }
            public int BasePort { get; set; }
            public RtspServerState State { get; set; }
            public string URL { get; set; } = string.Empty;
        }

        public class StreamingServerSettings
        {
            public enum StreamingServerType { SRT_Listener, SRT_Caller }

            public enum StreamingServerState { Stream_Inactive, Stream_Active }

            public StreamingServerSettings() { }

            public StreamingServerSettings(StreamingServerSettings other)
            {
                StreamingServerName = other.StreamingServerName;
                EncoderName = other.EncoderName;
                Type = other.Type;
                State = other.State;
                URL = other.URL;
                NewPassphrase = other.NewPassphrase;
            }

            public string StreamingServerName { get; set; } = string.Empty;
            public string EncoderName { get; set; } = string.Empty;
            public StreamingServerType Type { get; set; }
            public StreamingServerState State { get; set; }
            public string URL { get; set; } = string.Empty;
            public string NewPassphrase { get; set; } = string.Empty;
        }

        public class StreamingWindow
        {
            public int Index { get; set; }
            public Rectangle Position { get; set; }
            public string Source { get; set; } = string.Empty;
            public int Z { get; set; }
        }

        public class TextOverlay
        {
            public TextOverlay() { }

            public TextOverlay(TextOverlay other)
            {
                Text = other.Text;
                BackgroundColor = other.BackgroundColor;
            }

            public string Text { get; set; } = string.Empty;
            public string BackgroundColor { get; set; } = string.Empty;
        }

        #endregion

        #region Device state

        private class WindowData
        {
            public Rectangle Position;
            public string Source = string.Empty;
            public int Z;
            // A window's client data names are matched exactly, case included.
            public Dictionary<string, string> ClientData = new Dictionary<string, string>();
            public List<TextOverlay> Overlays = new List<TextOverlay>();
            public BlendingType Blending;
            public string BlendingBackground = string.Empty;
            public string BlendingOverlay = string.Empty;
            public int BlendingPercentage;
            public string BackgroundColor = string.Empty;
            public ScalingFiltering Filtering;
            public List<string> ScheduleItems = new List<string>();

            public WindowData Copy()
            {
                var copy = (WindowData)MemberwiseClone();
                copy.ClientData = new Dictionary<string, string>(ClientData, ClientData.Comparer);
                copy.Overlays = Overlays.Select(o => new TextOverlay(o)).ToList();
                copy.ScheduleItems = new List<string>(ScheduleItems);
                return copy;
            }
        }

        private class LayoutData
        {
            public List<WindowData> Windows = new List<WindowData>();
            public List<string> AudioTracks = new List<string>();
            public List<string> ScheduleItems = new List<string>();
        }

        private class SourceData
        {
            public SourceSettings Settings;
            public Dictionary<string, string> ClientData = NewNameMap<string>();
        }

        private readonly object sync = new object();
        private bool connected;
        private bool started;
        private bool cancelRequested;
        private string currentLayout = string.Empty;
        private bool schedulerRunning;
        private readonly List<string> scheduleItems = new List<string>();
        private readonly Dictionary<string, LayoutData> layouts = NewNameMap<LayoutData>();
        private readonly Dictionary<string, SourceData> sources = NewNameMap<SourceData>();
        private readonly Dictionary<string, EncoderSettings> encoders = NewNameMap<EncoderSettings>();
        private readonly Dictionary<string, AudioEncoderSettings> audioEncoders = NewNameMap<AudioEncoderSettings>();
        private readonly Dictionary<string, AudioTrackSettings> audioTracks = NewNameMap<AudioTrackSettings>();
        private readonly Dictionary<string, RecordingSettings> recordings = NewNameMap<RecordingSettings>();
        private readonly Dictionary<string, RtspServerSettings> rtspServers = NewNameMap<RtspServerSettings>();
        private readonly Dictionary<string, StreamingServerSettings> streamingServers = NewNameMap<StreamingServerSettings>();
        private readonly Dictionary<string, string> controllerClientData = NewNameMap<string>();

        private static Dictionary<string, T> NewNameMap<T>()
        {
            return new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
        }

        private static string Key(string clientName, string dataName)
        {
            return clientName + "/" + dataName;
        }

        #endregion

        #region Configuration

        /// <summary>
        /// A device at the given address that accepts the given password. It starts with two
        /// inputs, an IP camera and an HTML page, on a 2x2 wall of 1920x1080 outputs with a
        /// 20-pixel gap.
        /// </summary>
        public Appliance(string address, string password)
        {
            Address = address;
            Password = password;
            AddSource("Input 1", SourceSettings.SourceType.Input, 1920, 1080, 60);
            AddSource("Input 2", SourceSettings.SourceType.Input, 1280, 720, 30);
            AddSource("Camera", SourceSettings.SourceType.IPSource, 1920, 1080, 25);
            AddSource("Page", SourceSettings.SourceType.HTML, 1920, 1080, 30);
        }

        public string Address { get; }
        public int Port { get; set; }
        public string Password { get; set; }
        public ConnectionType ConnectType { get; set; }

        public CommandStatus StartResult { get; set; } = CommandStatus.OK;
        public string Role { get; set; } = "Default";
        public string DistributedWallName { get; set; } = string.Empty;
        public bool LiveBezelModeOn { get; set; }
        public string PackageVersion { get; set; } = "5.1.0.12";
        public string ApplianceType { get; set; } = "Standard";
        public int ApiLevel { get; set; } = 12;
        public string ImagePath { get; set; } = "\"/data/Images\"";
        public Size Mode { get; set; } = new Size(1920, 1080);
        public Size Outputs { get; set; } = new Size(2, 2);
        public int OutputGap { get; set; } = 20;
        public string[] AudioOutputs { get; set; } = { "0 Speakers", "1 HDMI 1" };
        public string[] FaceNames { get; set; } = { "Arial", "Verdana" };
        public string[] IPXDevices { get; set; } = new string[0];
        public Dictionary<string, string[]> Directories { get; set; } = new Dictionary<string, string[]> { { "/", new[] { "<Images>", "<Layouts>" } } };
        public HashSet<Capability> UnsupportedCapabilities { get; } = new HashSet<Capability>();

        /// <summary>The keyboard and mouse input the device received, one line each.</summary>
        public List<string> ReceivedInput { get; } = new List<string>();

        public bool IsSchedulerRunning { get { lock (sync) return schedulerRunning; } }

        /// <summary>What the device was told to do when it starts on its own.</summary>
        public bool AutoStart { get; private set; }

        private void AddSource(string name, SourceSettings.SourceType type, int width, int height, int captureRate)
        {
            sources[name] = new SourceData { Settings = new SourceSettings { Type = type, Active = true, Width = width, Height = height, CaptureRate = captureRate } };
        }

        #endregion

        #region Connection

        public event EventHandler Connected;
        public event EventHandler Disconnected;

        public bool IsConnected { get { lock (sync) return connected; } }
        public bool IsStarted { get { lock (sync) return started; } }
        public bool IsReady { get { lock (sync) return connected && started; } }

        public CommandStatus Connect(string password, ConnectionType type)
        {
            lock (sync)
            {
                if (cancelRequested)
                {
                    cancelRequested = false;
                    return CommandStatus.ConnectionCanceled;
                }
                if (password != Password)
                    return CommandStatus.InvalidPassword;
                connected = true;
            }
            Connected?.Invoke(this, EventArgs.Empty);
            return CommandStatus.OK;
        }

        public void CancelConnectionAttempt()
        {
            lock (sync) cancelRequested = true;
        }

        public void Disconnect()
        {
            lock (sync)
            {
                if (!connected)
                    return;
                connected = false;
            }
            Disconnected?.Invoke(this, EventArgs.Empty);
        }

        public CommandStatus Start(bool startWithoutBackground, bool windowsAlwaysOnTop, bool noWindowsFrame, bool staticCapture, bool noLayout, string distributedWallName)
        {
            lock (sync)
            {
                if (!connected)
                    return CommandStatus.UnableToConnect;
                if (StartResult != CommandStatus.OK)
                    return StartResult;
                started = true;
                if (distributedWallName != null)
                    DistributedWallName = distributedWallName;
                return CommandStatus.OK;
            }
        }

        public CommandStatus Stop(bool disconnect)
        {
            lock (sync) started = false;
            if (disconnect)
                Disconnect();
            return CommandStatus.OK;
        }

        public CommandStatus SetAutoStart(bool autoStart, bool startWithoutBackground, bool windowsAlwaysOnTop, bool noWindowsFrame, bool noLayout)
        {
            AutoStart = autoStart;
            return CommandStatus.OK;
        }

        #endregion

        #region Configuration read-outs

        public CommandStatus GetApplianceRole(out string role) { role = Role; return CommandStatus.OK; }
        public CommandStatus GetCurrentDistributedWallName(out string name) { name = DistributedWallName; return CommandStatus.OK; }

        public CommandStatus GetDistributedWallPrimary(string distributedWallName, out string primaryAddress)
        {
            bool known = distributedWallName == DistributedWallName;
            primaryAddress = known ? Address : string.Empty;
            return known ? CommandStatus.OK : CommandStatus.NotFound;
        }

        public bool IsLiveBezelModeOn() { return LiveBezelModeOn; }

        public CommandStatus HideDistributedWallPattern()
        {
            LiveBezelModeOn = false;
            return CommandStatus.OK;
        }

        public CommandStatus GetPackageVersion(out string version) { version = PackageVersion; return CommandStatus.OK; }
        public CommandStatus GetApplianceType(out string type) { type = ApplianceType; return CommandStatus.OK; }
        public CommandStatus GetAPILevel(out int level) { level = ApiLevel; return CommandStatus.OK; }
        public CommandStatus GetApplianceImagePath(out string path) { path = ImagePath; return CommandStatus.OK; }
        public CommandStatus GetMode(out Size mode, out int refreshRate) { mode = Mode; refreshRate = 60; return CommandStatus.OK; }
        public CommandStatus GetOutputLayout(out Size layout) { layout = Outputs; return CommandStatus.OK; }

        public CommandStatus GetTotalSize(out Size total)
        {
            total = new Size(Outputs.Width * Mode.Width + (Outputs.Width - 1) * OutputGap, Outputs.Height * Mode.Height + (Outputs.Height - 1) * OutputGap);
            return CommandStatus.OK;
        }

        public CommandStatus GetMonitorPositions(out List<Rectangle> positions)
        {
            positions = new List<Rectangle>();
            for (int row = 0; row < Outputs.Height; row++)
                for (int column = 0; column < Outputs.Width; column++)
                    positions.Add(new Rectangle(column * (Mode.Width + OutputGap), row * (Mode.Height + OutputGap), Mode.Width, Mode.Height));
            return CommandStatus.OK;
        }

        public CommandStatus GetFaceNames(out string[] faceNames) { faceNames = (string[])FaceNames.Clone(); return CommandStatus.OK; }
        public CommandStatus GetIPXDevices(out string[] devices) { devices = (string[])IPXDevices.Clone(); return CommandStatus.OK; }
        public CommandStatus GetAudioOutputs(out string[] outputs) { outputs = (string[])AudioOutputs.Clone(); return CommandStatus.OK; }

        #endregion

        #region Remote input and files

        public CommandStatus Dir(string path, out string[] items)
        {
            items = new string[0];
            if (Directories == null)
                return CommandStatus.NotSupported;
            string[] found;
            if (!Directories.TryGetValue(path, out found))
                return CommandStatus.NotFound;
            items = (string[])found.Clone();
            return CommandStatus.OK;
        }

        public CommandStatus Keyboard(int scancode, KeyState keyState)
        {
            lock (sync) ReceivedInput.Add("Key " + scancode + " " + keyState);
            return CommandStatus.OK;
        }

        public CommandStatus Keyboard(int scancode, KeyState keyState, int windowIndex)
        {
            lock (sync) ReceivedInput.Add("Key " + scancode + " " + keyState + " window " + windowIndex);
            return CommandStatus.OK;
        }

        public CommandStatus Mouse(Point position, bool isLeftDown, bool isRightDown, int wheelTicks)
        {
            lock (sync) ReceivedInput.Add("Mouse " + position.X + "," + position.Y + (isLeftDown ? " Left" : "") + (isRightDown ? " Right" : "") + " wheel " + wheelTicks);
            return CommandStatus.OK;
        }

        #endregion

        #region Controller client data

        public CommandStatus GetControllerClientData(string clientName, string dataName, out string value)
        {
            lock (sync)
            {
                if (controllerClientData.TryGetValue(Key(clientName, dataName), out value))
                    return CommandStatus.OK;
                value = string.Empty;
                return CommandStatus.NotFound;
            }
        }

        public CommandStatus SetControllerClientData(string clientName, string dataName, string value)
        {
            lock (sync) controllerClientData[Key(clientName, dataName)] = value ?? string.Empty;
            return CommandStatus.OK;
        }

        #endregion

        #region Layouts

        public CommandStatus GetLayouts(out string[] names)
        {
            lock (sync) names = layouts.Keys.ToArray();
            return CommandStatus.OK;
        }

        public CommandStatus CreateLayout(string name)
        {
            lock (sync)
            {
                if (string.IsNullOrEmpty(name) || layouts.ContainsKey(name))
                    return CommandStatus.UnknownError;
                layouts[name] = new LayoutData();
                return CommandStatus.OK;
            }
        }

        public CommandStatus DeleteLayout(string name)
        {
            lock (sync)
            {
                if (!layouts.Remove(name))
                    return CommandStatus.NotFound;
                if (string.Equals(currentLayout, name, StringComparison.OrdinalIgnoreCase))
                    currentLayout = string.Empty;
                return CommandStatus.OK;
            }
        }

        public CommandStatus ApplyLayout(string name)
        {
            lock (sync)
            {
                string key = layouts.Keys.FirstOrDefault(k => k.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (key == null)
                    return CommandStatus.NotFound;
                currentLayout = key;
                return CommandStatus.OK;
            }
        }

        public CommandStatus GetCurrentLayout(out string name)
        {
            lock (sync) name = currentLayout;
            return CommandStatus.OK;
        }

        public CommandStatus GetLayout(string name, out Layout layout)
        {
            lock (sync)
            {
                string key = name == null ? null : layouts.Keys.FirstOrDefault(k => k.Equals(name, StringComparison.OrdinalIgnoreCase));
                layout = key == null ? null : new Layout(this, key);
                return key == null ? CommandStatus.NotFound : CommandStatus.OK;
            }
        }

        public CommandStatus GetLayoutAndWindows(string name, out Layout layout, out List<StreamingWindow> windows)
        {
            lock (sync)
            {
                windows = new List<StreamingWindow>();
                CommandStatus status = GetLayout(name, out layout);
                if (layout != null)
                    for (int i = 0; i < layouts[layout.Name].Windows.Count; i++)
                        windows.Add(ToStreamingWindow(layouts[layout.Name].Windows[i], i));
                return status;
            }
        }

        private static StreamingWindow ToStreamingWindow(WindowData window, int index)
        {
            return new StreamingWindow { Index = index, Position = window.Position, Source = window.Source, Z = window.Z };
        }

        /// <summary>
        /// A layout on the device, reached by name.
        /// </summary>
        public class Layout
        {
            private readonly Appliance appliance;

            public Layout(Appliance appliance, string name)
            {
                this.appliance = appliance;
                Name = name;
            }

            public string Name { get; private set; }

            private CommandStatus Act(Func<LayoutData, CommandStatus> action)
            {
                lock (appliance.sync)
                {
                    LayoutData data;
                    if (!appliance.layouts.TryGetValue(Name, out data))
                        return CommandStatus.NotFound;
                    return action(data);
                }
            }

            private CommandStatus ActOnWindow(int windowIndex, Func<WindowData, CommandStatus> action)
            {
                return Act(data => windowIndex < 0 || windowIndex >= data.Windows.Count ? CommandStatus.InvalidIndex : action(data.Windows[windowIndex]));
            }

            public CommandStatus Rename(string newName)
            {
                return Act(data =>
                {
                    if (appliance.layouts.ContainsKey(newName) && !newName.Equals(Name, StringComparison.OrdinalIgnoreCase))
                        return CommandStatus.UnknownError;
                    appliance.layouts.Remove(Name);
                    appliance.layouts[newName] = data;
                    if (appliance.currentLayout.Equals(Name, StringComparison.OrdinalIgnoreCase))
                        appliance.currentLayout = newName;
                    Name = newName;
                    return CommandStatus.OK;
                });
            }

            public CommandStatus Copy(string newName)
            {
                return Act(data =>
                {
                    if (string.IsNullOrEmpty(newName) || appliance.layouts.ContainsKey(newName))
                        return CommandStatus.UnknownError;
                    appliance.layouts[newName] = new LayoutData
                    {
                        Windows = data.Windows.Select(w => w.Copy()).ToList(),
                        AudioTracks = new List<string>(data.AudioTracks),
                        ScheduleItems = new List<string>(data.ScheduleItems),
                    };
                    return CommandStatus.OK;
                });
            }

            public CommandStatus GetNumberOfWindows(out int count)
            {
                int result = 0;
                CommandStatus status = Act(data => { result = data.Windows.Count; return CommandStatus.OK; });
                count = result;
                return status;
            }

            public CommandStatus AddWindow(Rectangle position, string source, out int windowIndex)
            {
                int index = InvalidIndexValue;
                CommandStatus status = Act(data =>
                {
                    // A new window takes the top level.
                    data.Windows.Add(new WindowData { Position = position, Source = source ?? string.Empty, Z = data.Windows.Count });
                    index = data.Windows.Count - 1;
                    return CommandStatus.OK;
                });
                windowIndex = index;
                return status;
            }

            private const int InvalidIndexValue = -1;

            public CommandStatus GetWindow(int windowIndex, out StreamingWindow window)
            {
                StreamingWindow result = null;
                CommandStatus status = ActOnWindow(windowIndex, w => { result = ToStreamingWindow(w, windowIndex); return CommandStatus.OK; });
                window = result;
                return status;
            }

            public CommandStatus SetWindow(int windowIndex, string source)
            {
                return ActOnWindow(windowIndex, w => { w.Source = source ?? string.Empty; return CommandStatus.OK; });
            }

            public CommandStatus SetWindow(int windowIndex, Rectangle position)
            {
                return ActOnWindow(windowIndex, w => { w.Position = position; return CommandStatus.OK; });
            }

            /// <summary>
            /// Puts the window at level z, moving the windows at z or above up by one; the levels
            /// then run 0..n-1 again, so a z past the top puts the window on top.
            /// </summary>
            public CommandStatus SetWindow(int windowIndex, int z)
            {
                return Act(data =>
                {
                    if (windowIndex < 0 || windowIndex >= data.Windows.Count)
                        return CommandStatus.InvalidIndex;
                    foreach (WindowData other in data.Windows)
                        if (other.Z >= z)
                            other.Z++;
                    data.Windows[windowIndex].Z = z;
                    Renumber(data.Windows);
                    return CommandStatus.OK;
                });
            }

            private static void Renumber(List<WindowData> windows)
            {
                int level = 0;
                foreach (WindowData window in windows.OrderBy(w => w.Z).ToList())
                    window.Z = level++;
            }

            public CommandStatus DeleteWindow(int windowIndex)
            {
                return Act(data =>
                {
                    if (windowIndex < 0 || windowIndex >= data.Windows.Count)
                        return CommandStatus.InvalidIndex;
                    data.Windows.RemoveAt(windowIndex);
                    Renumber(data.Windows);
                    return CommandStatus.OK;
                });
            }

            public CommandStatus GetWindowClientData(int windowIndex, string clientName, string dataName, out string value)
            {
                string result = string.Empty;
                CommandStatus status = ActOnWindow(windowIndex, w => w.ClientData.TryGetValue(Key(clientName, dataName), out result) ? CommandStatus.OK : CommandStatus.NotFound);
                value = result ?? string.Empty;
                return status;
            }

            public CommandStatus SetWindowClientData(int windowIndex, string clientName, string dataName, string value, bool temporary)
            {
                return ActOnWindow(windowIndex, w => { w.ClientData[Key(clientName, dataName)] = value ?? string.Empty; return CommandStatus.OK; });
            }

            public CommandStatus DeleteWindowClientData(int windowIndex, string clientName, string dataName)
            {
                return ActOnWindow(windowIndex, w => w.ClientData.Remove(Key(clientName, dataName)) ? CommandStatus.OK : CommandStatus.NotFound);
            }

            public CommandStatus GetWindowTextOverlays(int windowIndex, out List<TextOverlay> overlays)
            {
                var result = new List<TextOverlay>();
                CommandStatus status = ActOnWindow(windowIndex, w => { result.AddRange(w.Overlays.Select(o => new TextOverlay(o))); return CommandStatus.OK; });
                overlays = result;
                return status;
            }

            public CommandStatus AddWindowTextOverlay(int windowIndex, TextOverlay overlay)
            {
                return ActOnWindow(windowIndex, w => { w.Overlays.Add(new TextOverlay(overlay)); return CommandStatus.OK; });
            }

            public CommandStatus ClearWindowOverlay(int windowIndex)
            {
                return ActOnWindow(windowIndex, w => { w.Overlays.Clear(); return CommandStatus.OK; });
            }

            public CommandStatus SetWindowBlending(int windowIndex, BlendingType type, string backgroundColor, string overlayColor, int overlayPercentage)
            {
                return ActOnWindow(windowIndex, w =>
                {
                    w.Blending = type;
                    w.BlendingBackground = backgroundColor ?? string.Empty;
                    w.BlendingOverlay = overlayColor ?? string.Empty;
                    w.BlendingPercentage = overlayPercentage;
                    return CommandStatus.OK;
                });
            }

            public CommandStatus GetWindowBlending(int windowIndex, out BlendingType type, out string backgroundColor, out string overlayColor, out int overlayPercentage)
            {
                WindowData found = null;
                CommandStatus status = ActOnWindow(windowIndex, w => { found = w.Copy(); return CommandStatus.OK; });
                found = found ?? new WindowData();
                type = found.Blending;
                backgroundColor = found.BlendingBackground;
                overlayColor = found.BlendingOverlay;
                overlayPercentage = found.BlendingPercentage;
                return status;
            }

            public CommandStatus SetWindowBackgroundColor(int windowIndex, string color)
            {
                return ActOnWindow(windowIndex, w => { w.BackgroundColor = color ?? string.Empty; return CommandStatus.OK; });
            }

            public CommandStatus GetWindowFiltering(int windowIndex, out ScalingFiltering filtering)
            {
                ScalingFiltering result = ScalingFiltering.Default;
                CommandStatus status = ActOnWindow(windowIndex, w => { result = w.Filtering; return CommandStatus.OK; });
                filtering = result;
                return status;
            }

            public CommandStatus SetWindowFiltering(int windowIndex, ScalingFiltering filtering)
            {
                return ActOnWindow(windowIndex, w => { w.Filtering = filtering; return CommandStatus.OK; });
            }

            public CommandStatus AppendScheduleItem(int windowIndex, string item)
            {
                return ActOnWindow(windowIndex, w => AppendTo(w.ScheduleItems, item));
            }

            public CommandStatus DeleteAllWindowScheduleItems(int windowIndex)
            {
                return ActOnWindow(windowIndex, w => { w.ScheduleItems.Clear(); return CommandStatus.OK; });
            }

            /// <summary>A window's schedule items, listed as GetScheduleItems lists the device's.</summary>
            public CommandStatus GetWindowScheduleItems(int windowIndex, out string items)
            {
                string result = string.Empty;
                CommandStatus status = ActOnWindow(windowIndex, w => { result = Listing(w.ScheduleItems); return CommandStatus.OK; });
                items = result;
                return status;
            }

            public CommandStatus DeleteAllScheduleItems()
            {
                return Act(data => { data.ScheduleItems.Clear(); return CommandStatus.OK; });
            }

            public CommandStatus GetLayoutAudioTracks(out List<string> tracks)
            {
                var result = new List<string>();
                CommandStatus status = Act(data => { result.AddRange(data.AudioTracks); return CommandStatus.OK; });
                tracks = result;
                return status;
            }

            public CommandStatus SetAudioTracks(List<string> tracks)
            {
                return Act(data => { data.AudioTracks = new List<string>(tracks); return CommandStatus.OK; });
            }
        }

        #endregion

        #region Sources

        public CommandStatus GetSources(out string[] names)
        {
            lock (sync) names = sources.Keys.ToArray();
            return CommandStatus.OK;
        }

        public CommandStatus GetAllSourcesSettings(out Dictionary<string, SourceSettings> settings)
        {
            lock (sync) settings = sources.ToDictionary(s => s.Key, s => new SourceSettings(s.Value.Settings));
            return CommandStatus.OK;
        }

        public CommandStatus GetSettings(string sourceName, out SourceSettings settings)
        {
            lock (sync)
            {
                SourceData data;
                bool found = sourceName != null && sources.TryGetValue(sourceName, out data);
                settings = found ? new SourceSettings(sources[sourceName].Settings) : new SourceSettings();
                return found ? CommandStatus.OK : CommandStatus.NotFound;
            }
        }

        public CommandStatus GetSource(string sourceName, out Source source)
        {
            lock (sync)
            {
                bool found = sourceName != null && sources.ContainsKey(sourceName);
                source = found ? new Source(this, sourceName) : null;
                return found ? CommandStatus.OK : CommandStatus.NotFound;
            }
        }

        public CommandStatus CreateSource(string sourceName, SourceSettings.SourceType type)
        {
            lock (sync)
            {
                if (string.IsNullOrEmpty(sourceName) || sources.ContainsKey(sourceName))
                    return CommandStatus.UnknownError;
                sources[sourceName] = new SourceData { Settings = new SourceSettings { Type = type, Active = true } };
                return CommandStatus.OK;
            }
        }

        /// <summary>Deleting a source empties the windows that showed it.</summary>
        public CommandStatus DeleteSource(string sourceName)
        {
            lock (sync)
            {
                if (!sources.Remove(sourceName))
                    return CommandStatus.NotFound;
                foreach (WindowData window in layouts.Values.SelectMany(l => l.Windows).Where(w => w.Source.Equals(sourceName, StringComparison.OrdinalIgnoreCase)))
                    window.Source = string.Empty;
                return CommandStatus.OK;
            }
        }

        /// <summary>
        /// A source on the device, reached by name.
        /// </summary>
        public class Source
        {
            private readonly Appliance appliance;

            public Source(Appliance appliance, string name)
            {
                this.appliance = appliance;
                Name = name;
            }

            public string Name { get; private set; }

            private CommandStatus Act(Func<SourceData, CommandStatus> action)
            {
                lock (appliance.sync)
                {
                    SourceData data;
                    if (Name == null || !appliance.sources.TryGetValue(Name, out data))
                        return CommandStatus.NotFound;
                    return action(data);
                }
            }

            public CommandStatus GetSettings(out SourceSettings settings)
            {
                return appliance.GetSettings(Name, out settings);
            }

            public CommandStatus SetSource(SourceSettings settings)
            {
                return Act(data =>
                {
                    string passphrase = data.Settings.Passphrase;
                    data.Settings = new SourceSettings(settings) { Passphrase = settings.Passphrase ?? passphrase };
                    return CommandStatus.OK;
                });
            }

            /// <summary>Renaming a source renames it in the windows that show it.</summary>
            public CommandStatus Rename(string newName)
            {
                return Act(data =>
                {
                    if (string.IsNullOrEmpty(newName) || (appliance.sources.ContainsKey(newName) && !newName.Equals(Name, StringComparison.OrdinalIgnoreCase)))
                        return CommandStatus.UnknownError;
                    appliance.sources.Remove(Name);
                    appliance.sources[newName] = data;
                    foreach (WindowData window in appliance.layouts.Values.SelectMany(l => l.Windows).Where(w => w.Source.Equals(Name, StringComparison.OrdinalIgnoreCase)))
                        window.Source = newName;
                    Name = newName;
                    return CommandStatus.OK;
                });
            }

            public CommandStatus GetClientData(string clientName, string dataName, out string value)
            {
                string result = string.Empty;
                CommandStatus status = Act(data => data.ClientData.TryGetValue(Key(clientName, dataName), out result) ? CommandStatus.OK : CommandStatus.NotFound);
                value = result ?? string.Empty;
                return status;
            }

            public CommandStatus SetClientData(string clientName, string dataName, string value)
            {
                return Act(data => { data.ClientData[Key(clientName, dataName)] = value ?? string.Empty; return CommandStatus.OK; });
            }
        }

        #endregion

        #region Named items: encoders, audio encoders, audio tracks, recordings, RTSP and streaming servers

        private CommandStatus Create<T>(Dictionary<string, T> items, string name, Func<T> make)
        {
            lock (sync)
            {
                if (string.IsNullOrEmpty(name) || items.ContainsKey(name))
                    return CommandStatus.UnknownError;
                items[name] = make();
                return CommandStatus.OK;
            }
        }

        private CommandStatus Delete<T>(Dictionary<string, T> items, string name)
        {
            lock (sync) return name != null && items.Remove(name) ? CommandStatus.OK : CommandStatus.NotFound;
        }

        private CommandStatus Read<T>(Dictionary<string, T> items, string name, Func<T, T> copy, out T settings) where T : new()
        {
            lock (sync)
            {
                T found;
                if (name != null && items.TryGetValue(name, out found))
                {
                    settings = copy(found);
                    return CommandStatus.OK;
                }
                settings = new T();
                return CommandStatus.NotFound;
            }
        }

        private CommandStatus Change<T>(Dictionary<string, T> items, string name, Action<T> change)
        {
            lock (sync)
            {
                T found;
                if (name == null || !items.TryGetValue(name, out found))
                    return CommandStatus.NotFound;
                change(found);
                return CommandStatus.OK;
            }
        }

        private CommandStatus Rename<T>(Dictionary<string, T> items, string name, string newName, Action<T> setName)
        {
            lock (sync)
            {
                T found;
                if (name == null || !items.TryGetValue(name, out found))
                    return CommandStatus.NotFound;
                if (string.IsNullOrEmpty(newName) || (items.ContainsKey(newName) && !newName.Equals(name, StringComparison.OrdinalIgnoreCase)))
                    return CommandStatus.UnknownError;
                items.Remove(name);
                items[newName] = found;
                setName(found);
                return CommandStatus.OK;
            }
        }

        private CommandStatus Names<T>(Dictionary<string, T> items, out string[] names)
        {
            lock (sync) names = items.Keys.ToArray();
            return CommandStatus.OK;
        }

        private CommandStatus All<T>(Dictionary<string, T> items, Func<T, T> copy, out Dictionary<string, T> all)
        {
            lock (sync) all = items.ToDictionary(i => i.Key, i => copy(i.Value));
            return CommandStatus.OK;
        }

        private CommandStatus Handle<T, THandle>(Dictionary<string, T> items, string name, Func<string, THandle> make, out THandle handle) where THandle : class
        {
            lock (sync)
            {
                bool found = name != null && items.ContainsKey(name);
                handle = found ? make(items.Keys.First(k => k.Equals(name, StringComparison.OrdinalIgnoreCase))) : null;
                return found ? CommandStatus.OK : CommandStatus.NotFound;
            }
        }

        /// <summary>
        /// What the encoder, audio encoder, audio track, recording, RTSP and streaming server
        /// handles share: a name on the device.
        /// </summary>
        public abstract class NamedItem
        {
            protected readonly Appliance appliance;

            protected NamedItem(Appliance appliance, string name)
            {
                this.appliance = appliance;
                Name = name;
            }

            public string Name { get; protected set; }
        }

        // Encoders

        public CommandStatus CreateEncoder(string encoderName, Rectangle desktopRegion)
        {
            return Create(encoders, encoderName, () => new EncoderSettings
            {
                EncoderName = encoderName,
                Region = new EncoderSettings.EncoderRegion(desktopRegion.Left.ToString(), desktopRegion.Top.ToString(), desktopRegion.Right.ToString(), desktopRegion.Bottom.ToString()),
            });
        }

        public CommandStatus CreateEncoder(string encoderName, string sourceName)
        {
            lock (sync)
            {
                if (sourceName == null || !sources.ContainsKey(sourceName))
                    return CommandStatus.NotFound;
                return Create(encoders, encoderName, () => new EncoderSettings { EncoderName = encoderName, SourceName = sourceName });
            }
        }

        public CommandStatus DeleteEncoder(string encoderName) { return Delete(encoders, encoderName); }
        public CommandStatus GetEncoderNames(out string[] names) { return Names(encoders, out names); }
        public CommandStatus GetEncoderSettings(string encoderName, out EncoderSettings settings) { return Read(encoders, encoderName, s => new EncoderSettings(s), out settings); }
        public CommandStatus GetAllEncodersSettings(out Dictionary<string, EncoderSettings> all) { return All(encoders, s => new EncoderSettings(s), out all); }

        /// <summary>An empty source name or a null region keeps the one the device has.</summary>
        public CommandStatus SetEncoderSettings(string encoderName, ref EncoderSettings settings)
        {
            EncoderSettings given = settings;
            return Change(encoders, encoderName, s =>
            {
                s.SourceName = string.IsNullOrEmpty(given.SourceName) ? s.SourceName : given.SourceName;
                s.Region = given.Region ?? s.Region;
                s.FrameRate = given.FrameRate;
                s.State = given.State;
            });
        }

        public CommandStatus GetEncoder(string encoderName, out Encoder encoder) { return Handle(encoders, encoderName, n => new Encoder(this, n), out encoder); }

        public class Encoder : NamedItem
        {
            public Encoder(Appliance appliance, string name) : base(appliance, name) { }

            public CommandStatus Rename(string newName)
            {
                CommandStatus status = appliance.Rename(appliance.encoders, Name, newName, s => s.EncoderName = newName);
                if (status == CommandStatus.OK)
                    Name = newName;
                return status;
            }

            public CommandStatus SetSettings(EncoderSettings settings)
            {
                return appliance.SetEncoderSettings(Name, ref settings);
            }
        }

        // Audio encoders

        public CommandStatus CreateAudioEncoder(string audioEncoderName, string sourceName)
        {
            lock (sync)
            {
                if (sourceName == null || !sources.ContainsKey(sourceName))
                    return CommandStatus.NotFound;
                return Create(audioEncoders, audioEncoderName, () => new AudioEncoderSettings { AudioEncoderName = audioEncoderName, SourceName = sourceName });
            }
        }

        public CommandStatus DeleteAudioEncoder(string audioEncoderName) { return Delete(audioEncoders, audioEncoderName); }
        public CommandStatus GetAudioEncoderNames(out string[] names) { return Names(audioEncoders, out names); }
        public CommandStatus GetAudioEncoderSettings(string audioEncoderName, out AudioEncoderSettings settings) { return Read(audioEncoders, audioEncoderName, s => new AudioEncoderSettings(s), out settings); }
        public CommandStatus GetAllAudioEncodersSettings(out Dictionary<string, AudioEncoderSettings> all) { return All(audioEncoders, s => new AudioEncoderSettings(s), out all); }
        public CommandStatus GetAudioEncoder(string audioEncoderName, out AudioEncoder audioEncoder) { return Handle(audioEncoders, audioEncoderName, n => new AudioEncoder(this, n), out audioEncoder); }

        public class AudioEncoder : NamedItem
        {
            public AudioEncoder(Appliance appliance, string name) : base(appliance, name) { }

            public CommandStatus Rename(string newName)
            {
                CommandStatus status = appliance.Rename(appliance.audioEncoders, Name, newName, s => s.AudioEncoderName = newName);
                if (status == CommandStatus.OK)
                    Name = newName;
                return status;
            }
        }

        // Audio tracks

        public CommandStatus CreateAudioTrack(string audioTrackName, AudioTrackSettings settings)
        {
            return Create(audioTracks, audioTrackName, () => new AudioTrackSettings { AudioTrackName = audioTrackName, SourceName = settings == null ? string.Empty : settings.SourceName });
        }

        public CommandStatus DeleteAudioTrack(string audioTrackName) { return Delete(audioTracks, audioTrackName); }
        public CommandStatus GetAudioTrackNames(out string[] names) { return Names(audioTracks, out names); }
        public CommandStatus GetAudioTrackSettings(string audioTrackName, out AudioTrackSettings settings) { return Read(audioTracks, audioTrackName, s => new AudioTrackSettings(s), out settings); }
        public CommandStatus GetAudioTrack(string audioTrackName, out AudioTrack audioTrack) { return Handle(audioTracks, audioTrackName, n => new AudioTrack(this, n), out audioTrack); }

        public class AudioTrack : NamedItem
        {
            public AudioTrack(Appliance appliance, string name) : base(appliance, name) { }

            public CommandStatus SetSettings(AudioTrackSettings settings)
            {
                return appliance.Change(appliance.audioTracks, Name, s => s.SourceName = settings.SourceName ?? string.Empty);
            }

            /// <summary>Nothing here appends schedule items to a track, so none are kept; a missing track is NotFound.</summary>
            public CommandStatus DeleteAllScheduleItems()
            {
                return appliance.Change(appliance.audioTracks, Name, s => { });
            }
        }

        // Recordings

        public CommandStatus CreateRecording(string recordingName, string encoderName, string filePath, string fileName, string username, string password)
        {
            lock (sync)
            {
                EncoderSettings encoder;
                if (encoderName == null || !encoders.TryGetValue(encoderName, out encoder))
                    return CommandStatus.NotFound;
                if (UsesFile(filePath, fileName, null))
                    return CommandStatus.FileDestinationAlreadyExists;
                return Create(recordings, recordingName, () => new RecordingSettings
                {
                    RecordingName = recordingName,
                    EncoderSettings = new EncoderSettings(encoder),
                    FilePath = filePath ?? string.Empty,
                    FileName = fileName ?? string.Empty,
                    Username = username ?? string.Empty,
                    Password = password ?? string.Empty,
                });
            }
        }

        private bool UsesFile(string filePath, string fileName, string exceptRecording)
        {
            return recordings.Values.Any(r => r.FilePath.Equals(filePath ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                                           && r.FileName.Equals(fileName ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                                           && !r.RecordingName.Equals(exceptRecording, StringComparison.OrdinalIgnoreCase));
        }

        public CommandStatus DeleteRecording(string recordingName) { return Delete(recordings, recordingName); }
        public CommandStatus GetRecordingNames(out string[] names) { return Names(recordings, out names); }
        public CommandStatus GetRecordingSettings(string recordingName, out RecordingSettings settings) { return Read(recordings, recordingName, s => new RecordingSettings(s) { Password = string.Empty }, out settings); }
        public CommandStatus GetAllRecordingsSettings(out Dictionary<string, RecordingSettings> all) { return All(recordings, s => new RecordingSettings(s) { Password = string.Empty }, out all); }
        public CommandStatus StartRecording(string recordingName) { return Change(recordings, recordingName, s => s.State = RecordingSettings.RecordingState.Rec_Active); }
        public CommandStatus StopRecording(string recordingName) { return Change(recordings, recordingName, s => s.State = RecordingSettings.RecordingState.Rec_Inactive); }
        public CommandStatus GetRecording(string recordingName, out Recording recording) { return Handle(recordings, recordingName, n => new Recording(this, n), out recording); }

        public class Recording : NamedItem
        {
            public Recording(Appliance appliance, string name) : base(appliance, name) { }

            public CommandStatus Rename(string newName)
            {
                CommandStatus status = appliance.Rename(appliance.recordings, Name, newName, s => s.RecordingName = newName);
                if (status == CommandStatus.OK)
                    Name = newName;
                return status;
            }

            /// <summary>A null user name or password keeps the one the device has.</summary>
            public CommandStatus SetSettings(RecordingSettings settings)
            {
                lock (appliance.sync)
                {
                    if (appliance.UsesFile(settings.FilePath, settings.FileName, Name))
                        return CommandStatus.FileDestinationAlreadyExists;
                    return appliance.Change(appliance.recordings, Name, s =>
                    {
                        s.FilePath = settings.FilePath ?? string.Empty;
                        s.FileName = settings.FileName ?? string.Empty;
                        s.Username = settings.Username ?? s.Username;
                        s.Password = settings.Password ?? s.Password;
                    });
                }
            }
        }

        // RTSP servers

        public CommandStatus CreateRtspServer(string rtspServerName, string encoderName, string audioEncoderName)
        {
            lock (sync)
            {
                EncoderSettings encoder;
                AudioEncoderSettings audioEncoder = null;
                if (encoderName == null || !encoders.TryGetValue(encoderName, out encoder))
                    return CommandStatus.NotFound;
                if (!string.IsNullOrEmpty(audioEncoderName) && !audioEncoders.TryGetValue(audioEncoderName, out audioEncoder))
                    return CommandStatus.NotFound;
                return Create(rtspServers, rtspServerName, () => new RtspServerSettings
                {
                    RtspServerName = rtspServerName,
                    EncoderSettings = new EncoderSettings(encoder),
                    AudioEncoderSettings = audioEncoder == null ? null : new AudioEncoderSettings(audioEncoder),
                    DynamicBasePort = true,
                });
            }
        }

        public CommandStatus DeleteRtspServer(string rtspServerName) { return Delete(rtspServers, rtspServerName); }
        public CommandStatus GetRtspServerNames(out string[] names) { return Names(rtspServers, out names); }
        public CommandStatus GetRtspServerSettings(string rtspServerName, out RtspServerSettings settings) { return Read(rtspServers, rtspServerName, s => new RtspServerSettings(s), out settings); }
        public CommandStatus GetAllRtspServersSettings(out Dictionary<string, RtspServerSettings> all) { return All(rtspServers, s => new RtspServerSettings(s), out all); }
        public CommandStatus GetRtspServer(string rtspServerName, out RtspServer rtspServer) { return Handle(rtspServers, rtspServerName, n => new RtspServer(this, n), out rtspServer); }

        /// <summary>An active server streams at rtsp://address:port/suffix, the suffix defaulting to its name.</summary>
        public CommandStatus StartRtspServer(string rtspServerName)
        {
            return Change(rtspServers, rtspServerName, s =>
            {
                s.State = RtspServerSettings.RtspServerState.Rtsp_Active;
                s.URL = "rtsp://" + Address + ":" + s.BasePort + "/" + (string.IsNullOrEmpty(s.Suffix) ? s.RtspServerName : s.Suffix);
            });
        }

        public CommandStatus StopRtspServer(string rtspServerName)
        {
            return Change(rtspServers, rtspServerName, s =>
            {
                s.State = RtspServerSettings.RtspServerState.Rtsp_Inactive;
                s.URL = string.Empty;
            });
        }

        public class RtspServer : NamedItem
        {
            public RtspServer(Appliance appliance, string name) : base(appliance, name) { }

            public CommandStatus Rename(string newName)
            {
                CommandStatus status = appliance.Rename(appliance.rtspServers, Name, newName, s => s.RtspServerName = newName);
                if (status == CommandStatus.OK)
                    Name = newName;
                return status;
            }

            public CommandStatus SetSettings(RtspServerSettings settings)
            {
                return appliance.Change(appliance.rtspServers, Name, s =>
                {
                    s.Suffix = settings.Suffix ?? string.Empty;
                    s.DynamicBasePort = settings.DynamicBasePort;
                    s.BasePort = settings.BasePort;
                });
            }
        }

        // Streaming servers

        public CommandStatus CreateStreamingServer(string streamingServerName, string encoderName, StreamingServerSettings.StreamingServerType type)
        {
            lock (sync)
            {
                if (encoderName == null || !encoders.ContainsKey(encoderName))
                    return CommandStatus.NotFound;
                return Create(streamingServers, streamingServerName, () => new StreamingServerSettings { StreamingServerName = streamingServerName, EncoderName = encoderName, Type = type });
            }
        }

        public CommandStatus DeleteStreamingServer(string streamingServerName) { return Delete(streamingServers, streamingServerName); }
        public CommandStatus GetStreamingServerNames(out string[] names) { return Names(streamingServers, out names); }
        public CommandStatus GetStreamingServerSettings(string streamingServerName, out StreamingServerSettings settings) { return Read(streamingServers, streamingServerName, s => new StreamingServerSettings(s) { NewPassphrase = string.Empty }, out settings); }
        public CommandStatus GetAllStreamingServersSettings(out Dictionary<string, StreamingServerSettings> all) { return All(streamingServers, s => new StreamingServerSettings(s) { NewPassphrase = string.Empty }, out all); }
        public CommandStatus GetStreamingServer(string streamingServerName, out StreamingServer streamingServer) { return Handle(streamingServers, streamingServerName, n => new StreamingServer(this, n), out streamingServer); }

        public CommandStatus StartStreamingServer(string streamingServerName)
        {
            return Change(streamingServers, streamingServerName, s =>
            {
                s.State = StreamingServerSettings.StreamingServerState.Stream_Active;
                s.URL = "srt://" + Address + "/" + s.StreamingServerName;
            });
        }

        public CommandStatus StopStreamingServer(string streamingServerName)
        {
            return Change(streamingServers, streamingServerName, s =>
            {
                s.State = StreamingServerSettings.StreamingServerState.Stream_Inactive;
                s.URL = string.Empty;
            });
        }

        public class StreamingServer : NamedItem
        {
            public StreamingServer(Appliance appliance, string name) : base(appliance, name) { }

            public CommandStatus Rename(string newName)
            {
                CommandStatus status = appliance.Rename(appliance.streamingServers, Name, newName, s => s.StreamingServerName = newName);
                if (status == CommandStatus.OK)
                    Name = newName;
                return status;
            }

            /// <summary>A null passphrase keeps the one the device has.</summary>
            public CommandStatus SetSettings(StreamingServerSettings settings)
            {
                return appliance.Change(appliance.streamingServers, Name, s =>
                {
                    s.Type = settings.Type;
                    s.NewPassphrase = settings.NewPassphrase ?? s.NewPassphrase;
                });
            }
        }

        #endregion

        #region Scheduler

        // An item is sent as "<schedule> <quoted command>", the schedule being one of
        // "Interval,h:m:s", "<weekday>,HH:mm", "<day of month>,HH:mm" or "dd/MM/yyyy,HH:mm", and
        // the command quoted with its inner quotes doubled. GetScheduleItems lists each item as
        // "Index: n" followed by one "Field: value" line a field, which GetField reads back.

        public CommandStatus StartScheduler() { lock (sync) schedulerRunning = true; return CommandStatus.OK; }
        public CommandStatus StopScheduler() { lock (sync) schedulerRunning = false; return CommandStatus.OK; }
        public CommandStatus DeleteAllScheduleItems() { lock (sync) scheduleItems.Clear(); return CommandStatus.OK; }
        public CommandStatus AppendScheduleItem(string item) { lock (sync) return AppendTo(scheduleItems, item); }

        public CommandStatus GetScheduleItems(out string items)
        {
            lock (sync) items = Listing(scheduleItems);
            return CommandStatus.OK;
        }

        /// <summary>
        /// The value of one "Field: value" line of a listed item, or an empty string.
        /// </summary>
        public static string GetField(string item, string field)
        {
            foreach (string line in item.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
            {
                if (line.StartsWith(field + ": ", StringComparison.Ordinal))
                    return line.Substring(field.Length + 2);
            }
            return string.Empty;
        }

        private static CommandStatus AppendTo(List<string> items, string item)
        {
            if (Fields(item) == null)
                return CommandStatus.UnknownError;
            items.Add(item);
            return CommandStatus.OK;
        }

        private static string Listing(List<string> items)
        {
            var listing = new StringBuilder();
            for (int i = 0; i < items.Count; i++)
            {
                listing.Append("Index: ").Append(i).Append("\r\n");
                foreach (var field in Fields(items[i]))
                    listing.Append(field.Key).Append(": ").Append(field.Value).Append("\r\n");
            }
            return listing.ToString();
        }

        /// <summary>
        /// The listed fields of a sent item, or null when it is not of the form above.
        /// </summary>
        private static List<KeyValuePair<string, string>> Fields(string item)
        {
            int space = item == null ? -1 : item.IndexOf(' ');
            if (space < 0)
                return null;
            string schedule = item.Substring(0, space);
            string command = item.Substring(space + 1);
            if (command.Length < 2 || !command.StartsWith("\"") || !command.EndsWith("\""))
                return null;
            command = command.Substring(1, command.Length - 2).Replace("\"\"", "\"");

            string[] parts = schedule.Split(',');
            if (parts.Length != 2)
                return null;
            var fields = new List<KeyValuePair<string, string>>();
            DateTime parsed;
            if (parts[0] == "Interval")
            {
                int[] hms;
                try { hms = parts[1].Split(':').Select(p => int.Parse(p, CultureInfo.InvariantCulture)).ToArray(); }
                catch (FormatException) { return null; }
                if (hms.Length != 3)
                    return null;
                fields.Add(new KeyValuePair<string, string>("Interval(Seconds)", (hms[0] * 3600 + hms[1] * 60 + hms[2]).ToString(CultureInfo.InvariantCulture)));
            }
            else if (DateTime.TryParseExact(schedule, "dd/MM/yyyy,HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
            {
                fields.Add(new KeyValuePair<string, string>("Date", schedule));
            }
            else if (DateTime.TryParseExact(parts[1], "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
            {
                uint day;
                DayOfWeek weekDay;
                if (uint.TryParse(parts[0], out day) && day >= 1 && day <= 31)
                    fields.Add(new KeyValuePair<string, string>("Day(s) of the month", parts[0]));
                else if (Enum.TryParse(parts[0], out weekDay))
                    fields.Add(new KeyValuePair<string, string>("Day(s) of the week", parts[0]));
                else
                    return null;
                fields.Add(new KeyValuePair<string, string>("Time", parts[1]));
            }
            else
            {
                return null;
            }
            fields.Add(new KeyValuePair<string, string>("Command", command));
            return fields;
        }

        #endregion
    }
}
