using System.Collections.Concurrent;
using System.Drawing;
using System.Linq;
using NetworkAPI;
using Xunit;
using static NetworkAPI.ApplianceControllerInstance;
using Status = NetworkAPI.Appliance.CommandStatus;

namespace Tests
{
    public class ConnectionTests
    {
        /// <summary>
        /// Waits up to 10 seconds for each of count statuses and sorts them by enum value, so
        /// expected arrays must be written in enum order, not arrival order.
        /// </summary>
        static ConnectionStatuses[] Take(BlockingCollection<ConnectionStatuses> seen, int count) =>
            Enumerable.Range(0, count).Select(_ => { Assert.True(seen.TryTake(out var s, 10000)); return s; }).OrderBy(s => s).ToArray();

        [Fact]
        public void InitStartsApplianceAndLoadsEverything()
        {
            var a = new Appliance("localhost", Controller.Password) { IPXDevices = new[] { "Dev" }, AudioOutputs = new[] { "3 HDMI 1" } };
            a.CreateEncoder("Enc", "Input 1");
            a.CreateAudioEncoder("Aud", "Input 1");
            a.CreateRtspServer("Rtsp", "Enc", null);
            a.CreateRecording("Rec", "Enc", "/r", "f", null, null);
            a.CreateStreamingServer("Srt", "Enc", default);
            a.CreateAudioTrack("Track", null);
            var c = new ApplianceControllerInstance();
            var seen = new BlockingCollection<ConnectionStatuses>();
            int starting = 0;
            c.ConnectionStatusChanged += (s, e) => seen.Add(e.Status);
            c.StartingAppliance += (s, e) => starting++;
            // before is attached before Init and after is attached after it, so the counts show
            // that Disconnected reaches handlers added at either time exactly once.
            int before = 0, after = 0;
            c.Disconnected += (s, e) => before++;

            Assert.Equal(InitError.Success, c.Init(a, Controller.Password, false, false, false, false, false, true, "Wall"));
            Assert.True(a.IsStarted && a.AutoStart && c.IsInitialized);
            Assert.Equal(1, starting);
            c.Disconnected += (s, e) => after++;
            Assert.Equal(new[] { ConnectionStatuses.ConnectionInitiated, ConnectionStatuses.StartingAppliance, ConnectionStatuses.RetrievingData, ConnectionStatuses.ConnectionCompleted }, Take(seen, 4));
            Assert.Equal(new[] { "", "Input 1", "Input 2", "Camera", "Page" }, c.Sources);
            // each list but the tracks starts with its empty "none" entry
            Assert.Equal("|Enc||Aud||Rtsp||Rec||Srt|Track|HDMI 1", string.Join("|", c.EncoderNames.Concat(c.AudioEncoderNames).Concat(c.RtspServerNames)
                .Concat(c.RecordingNames).Concat(c.StreamingServerNames).Concat(c.AudioTrackNames).Append(c.AudioOutputCache[3])));
            Assert.Equal(new Size(1920, 1080), c.ScreenResolution);
            Assert.Equal(new Size(2, 2), c.OutputLayout);
            // Two 1920x1080 screens plus 20 px in each direction give 3860x2180. MonitorRects[3],
            // the lower right screen, therefore starts at 1920+20 = 1940 and 1080+20 = 1100.
            Assert.Equal(new Size(3860, 2180), c.TotalSize);
            Assert.Equal(new Rectangle(1940, 1100, 1920, 1080), c.MonitorRects[3]);
            Assert.Equal(12, c.APILevel);
            Assert.Equal("Standard", c.GetApplianceType());
            Assert.Equal("Wall", c.GetCurrentDistributedWallName());
            Assert.Equal("localhost", c.GetDistributedWallPrimary("Wall"));
            c.GetFaceNames(out var faces);
            c.GetIPXDevices(out var devices);
            Assert.Equal("Arial Verdana Dev", string.Join(" ", faces.Concat(devices)));

            bool stopped = false;
            c.ApplianceStopped += (s, e) => stopped = true;
            // Stop(false) stops the appliance and uninitializes the controller but stays
            // connected; only Disconnect closes the connection.
            c.Stop(false);
            Assert.True(stopped && !a.IsStarted && a.IsConnected && !c.IsInitialized);
            c.Disconnect();
            Assert.False(a.IsConnected);
            // Disconnected is the next status queued, so Stop queued no status event of its own.
            Assert.Equal(new[] { ConnectionStatuses.Disconnected }, Take(seen, 1));
            Assert.Equal((1, 1), (before, after));

            // A second Init with the same appliance: each event still reaches each handler once.
            Assert.Equal(InitError.Success, c.Init(a, Controller.Password, false));
            // Counts of 2 and 2 show that the second Init did not attach duplicate internal
            // handlers.
            c.Disconnect();
            Assert.Equal((2, 2), (before, after));
            Assert.Equal(new[] { ConnectionStatuses.ConnectionInitiated, ConnectionStatuses.StartingAppliance, ConnectionStatuses.RetrievingData, ConnectionStatuses.ConnectionCompleted, ConnectionStatuses.Disconnected }, Take(seen, 5));
            // Nothing more may arrive within 500 ms, so no event was raised twice.
            Assert.False(seen.TryTake(out _, 500));
        }

        [Theory]
        [InlineData("5.1", Status.OK, InitError.IncompatibleSoftwareVersions)]
        [InlineData("", Status.OK, InitError.Success)]
        [InlineData("5.1.0.12", Status.Blocked, InitError.ConnectionToNotStartedSecondaryDevice)]
        [InlineData("5.1.0.12", Status.DisplaySettingsError, InitError.DisplaySettingsError)]
        [InlineData("5.1.0.12", Status.BezelManagementPreparationError, InitError.BezelManagementPreparationError)]
        [InlineData("5.1.0.12", Status.StartFailedDueToDevice, InitError.StartFailedDueToDevice)]
        [InlineData("5.1.0.12", Status.UnknownError, InitError.UnableToStart)]
        public void InitReportsVersionAndStartFailures(string version, Status start, InitError expected)
        {
            var a = new Appliance("localhost", Controller.Password) { PackageVersion = version, StartResult = start };
            var c = new ApplianceControllerInstance();
            Assert.Equal(expected, c.Init(a, Controller.Password, false));
            // Sources are loaded only when Init succeeds.
            Assert.Equal(expected == InitError.Success, c.Sources.Length > 0);
        }

        [Fact]
        public void WrongPasswordAsksAgainUntilAccepted()
        {
            var a = new Appliance("localhost", Controller.Password);
            var c = new ApplianceControllerInstance();
            // With no PasswordRequested handler, a wrong password ends Init at once.
            Assert.Equal(InitError.InvalidPassword, c.Init(a, "wrong", false));
            int asked = 0;
            // The first prompt answers "again", which is also wrong, and the second gives the
            // right password, so Init asks twice and then succeeds.
            c.PasswordRequested += (s, e) => e.Password = ++asked < 2 ? "again" : Controller.Password;
            Assert.Equal(InitError.Success, c.Init(a, "wrong", false));
            Assert.Equal(2, asked);
        }

        [Fact]
        public void CancelInitFromPasswordPromptCancels()
        {
            var a = new Appliance("localhost", Controller.Password);
            var c = new ApplianceControllerInstance();
            // CancelInit wins even though a correct password is supplied, and the appliance is
            // left disconnected.
            c.PasswordRequested += (s, e) => { c.CancelInit(); e.Password = Controller.Password; };
            Assert.Equal(InitError.Canceled, c.Init(a, "wrong", false));
            Assert.False(a.IsConnected);
        }

        [Theory]
        [InlineData("Default", "", InitError.Success)]
        [InlineData("Default", "Wall", InitError.ConnectionToAlreadyStartedSecondaryDevice)]
        [InlineData("Primary", "Wall", InitError.Success)]
        public void InitOfStartedApplianceChecksRoleAndLoadsTours(string role, string wall, InitError expected)
        {
            // The appliance is started and given a touring source by a first controller, which
            // then disconnects, so the new controller meets an already started appliance.
            var first = Controller.Start(out var a);
            first.UpdateVirtualSource(new VirtualSource { Name = "Tour", Sources = { "Input 1" } });
            first.Disconnect();
            a.Role = role;
            a.DistributedWallName = wall;
            a.LiveBezelModeOn = true;
            var c = new ApplianceControllerInstance();
            Assert.Equal(expected, c.Init(a, Controller.Password, false));
            // Live bezel mode is turned off only for the "Primary" role; the other rows leave it
            // on.
            Assert.Equal(role != "Primary", a.LiveBezelModeOn);
            if (expected == InitError.Success)
                Assert.True(c.SourceCache["Tour"].Type == Appliance.SourceSettings.SourceType.SourceTouring && c.SourceCache["Tour"].AudioTrack);
        }
    }
}
