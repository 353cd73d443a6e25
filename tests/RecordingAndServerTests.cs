/*
 * Runs recordings, RTSP servers and streaming servers through create, rename, edit, toggle, copy
 * and delete, each bound to an encoder E that WithEncoder creates first. It also checks the RTSP
 * base port rules. Results are read both from the controller's cached settings and from the
 * appliance, so each edit is seen reaching the device.
 */
using System.Drawing;
using NetworkAPI;
using Xunit;
using static NetworkAPI.Appliance.CommandStatus;

namespace Tests
{
    public class RecordingAndServerTests
    {
        /// <summary>
        /// Asserting the encoder's creation here keeps a later failure from being caused by a
        /// missing encoder.
        /// </summary>
        private static ApplianceControllerInstance WithEncoder(out Appliance a)
        {
            var c = Controller.Start(out a);
            Assert.Equal(OK, c.CreateEncoder("E", "Input 1", Rectangle.Empty));
            return c;
        }

        [Fact]
        public void RecordingLifecycle()
        {
            Appliance a;
            var c = WithEncoder(out a);
            Assert.Equal(OK, c.CreateRecording("R", "E", "/rec", "a.MP4", "user", "pw"));
            Assert.Equal(OK, c.RenameRecording("R", "Show"));
            Assert.DoesNotContain("R", c.RecordingNames);

            Appliance.RecordingSettings s;
            c.GetRecordingSettings("Show", out s);
            s.FileName = "b.MP4";
            s.Username = "other";
            // With skipUserName set, the changed user name is not written: the appliance gets the
            // new file name but keeps user.
            Assert.Equal(OK, c.SetRecordingSettings("Show", s, skipUserName: true));
            a.GetRecordingSettings("Show", out s);
            Assert.Equal("Show b.MP4 user", string.Join(" ", s.RecordingName, s.FileName, s.Username));

            // Each toggle flips the state, so the second call returns the recording to inactive.
            Assert.Equal(OK, c.ToggleRecordingActiveInactive("Show"));
            c.GetRecordingSettings("Show", out s);
            Assert.Equal(Appliance.RecordingSettings.RecordingState.Rec_Active, s.State);
            Assert.Equal(OK, c.ToggleRecordingActiveInactive("Show"));
            a.GetRecordingSettings("Show", out s);
            Assert.Equal(Appliance.RecordingSettings.RecordingState.Rec_Inactive, s.State);

            Assert.Equal(OK, c.DeleteRecording("Show"));
            Assert.DoesNotContain("Show", c.RecordingNames);
            Assert.Equal(NotFound, c.DeleteRecording("Show"));
        }

        /// <summary>A copy records to "Rec.MP4" in the same folder, numbered " (n)" past the files in use.</summary>
        [Theory]
        [InlineData("a.MP4", "Rec.MP4")]
        [InlineData("Rec.MP4", "Rec (1).MP4")]
        [InlineData("Rec.MP4,Rec (1).MP4", "Rec (2).MP4")]
        public void CopyRecordingNumbersTheFileUntilItIsFree(string files, string expected)
        {
            Appliance a;
            var c = WithEncoder(out a);
            var used = files.Split(',');
            for (int i = 0; i < used.Length; i++)
                Assert.Equal(OK, c.CreateRecording("R" + i, "E", "/rec", used[i]));
            // R0 is made active first, so the inactive copy below shows that copying resets the
            // state.
            c.ToggleRecordingActiveInactive("R0");

            // The copy keeps the folder /rec and the encoder E but records to Rec.MP4 whatever the
            // original file was called. With Rec.MP4 and Rec (1).MP4 already in use, the first
            // free name is Rec (2).MP4.
            Assert.Equal(OK, c.CopyRecording("R0", "Copy"));
            Appliance.RecordingSettings s;
            a.GetRecordingSettings("Copy", out s);
            Assert.Equal("/rec/" + expected + " E", s.FilePath + "/" + s.FileName + " " + s.EncoderSettings.EncoderName);
            c.GetRecordingSettings("Copy", out s);
            Assert.Equal(Appliance.RecordingSettings.RecordingState.Rec_Inactive, s.State);
        }

        [Fact]
        public void RtspServerLifecycle()
        {
            Appliance a;
            var c = WithEncoder(out a);
            c.CreateAudioEncoder("A", "Input 1");
            Assert.Equal(OK, c.CreateRtspServer("S", "E", "A"));
            Assert.Equal(OK, c.RenameRtspServer("S", "Live"));
            Assert.DoesNotContain("S", c.RtspServerNames);

            Appliance.RtspServerSettings s;
            c.GetRtspServerSettings("Live", out s);
            s.DynamicBasePort = false;
            s.BasePort = 6000;
            s.Suffix = "cam";
            Assert.Equal(OK, c.SetRtspServerSettings("Live", s));
            Assert.Equal(OK, c.ToggleRtspServerActiveInactive("Live"));
            c.GetRtspServerSettings("Live", out s);
            Assert.Equal("Rtsp_Active rtsp://localhost:6000/cam", s.State + " " + s.URL);

            // The last argument becomes the copy's base port. The suffix is left empty, hence the
            // double space, while the audio encoder A carries over.
            Assert.Equal(OK, c.CopyRtspServer("Live", "Copy", false, 6006));
            a.GetRtspServerSettings("Copy", out s);
            Assert.Equal("6006  A", string.Join(" ", s.BasePort, s.Suffix, s.AudioEncoderSettings.AudioEncoderName));
            c.GetRtspServerSettings("Copy", out s);
            Assert.Equal(Appliance.RtspServerSettings.RtspServerState.Rtsp_Inactive, s.State);
            // A second copy onto the existing name fails and leaves the earlier copy's port at
            // 6006.
            Assert.NotEqual(OK, c.CopyRtspServer("Live", "Copy", false, 6012));
            a.GetRtspServerSettings("Copy", out s);
            Assert.Equal(6006, s.BasePort);

            Assert.Equal(OK, c.DeleteRtspServer("Live"));
            Assert.DoesNotContain("Live", c.RtspServerNames);
            Assert.Equal(NotFound, c.DeleteRtspServer("Live"));
        }

        /// <summary>
        /// Valid ports are positive multiples of six: 6000 is 6 × 1000, while 6003 leaves a
        /// remainder of 3 and 0 is refused.
        /// </summary>
        [Theory]
        [InlineData(0, false)]
        [InlineData(6, true)]
        [InlineData(7, false)]
        [InlineData(6000, true)]
        [InlineData(6003, false)]
        public void RtspBasePortIsANonZeroMultipleOfSix(int port, bool valid)
        {
            // The check runs on a freshly constructed instance with no appliance behind it.
            Assert.Equal(valid, new ApplianceControllerInstance().IsValidRTSPServerBasePort(port));
        }

        /// <summary>A fixed port is always taken; a dynamic one only while its server runs.</summary>
        [Theory]
        [InlineData(false, false, 6000, true)]
        [InlineData(false, false, 6006, false)]
        [InlineData(true, false, 6000, false)]
        [InlineData(true, true, 6000, true)]
        public void RtspBasePortInUse(bool dynamic, bool active, int port, bool used)
        {
            Appliance a;
            var c = WithEncoder(out a);
            c.CreateRtspServer("S", "E");
            // A new settings object fixes the base port at 6000, with the port mode taken from the
            // test data.
            c.SetRtspServerSettings("S", new Appliance.RtspServerSettings { RtspServerName = "S", DynamicBasePort = dynamic, BasePort = 6000 });
            if (active)
                c.ToggleRtspServerActiveInactive("S");
            // 6006, the next multiple of six, stays free beside a fixed 6000.
            Assert.Equal(used, c.IsRtspServerBasePortAlreadyUsed(port));
        }

        [Fact]
        public void StreamingServerLifecycle()
        {
            Appliance a;
            var c = WithEncoder(out a);
            Assert.Equal(OK, c.CreateStreamingServer("S", "E", Appliance.StreamingServerSettings.StreamingServerType.SRT_Listener));
            Assert.Equal(OK, c.RenameStreamingServer("S", "Out"));
            Assert.DoesNotContain("S", c.StreamingServerNames);

            Appliance.StreamingServerSettings s;
            c.GetStreamingServerSettings("Out", out s);
            // The settings report the server's name together with the encoder it streams.
            Assert.Equal("Out E", s.StreamingServerName + " " + s.EncoderName);
            s.Type = Appliance.StreamingServerSettings.StreamingServerType.SRT_Caller;
            Assert.Equal(OK, c.SetStreamingServerSettings("Out", s));
            a.GetStreamingServerSettings("Out", out s);
            Assert.Equal(Appliance.StreamingServerSettings.StreamingServerType.SRT_Caller, s.Type);

            Assert.Equal(OK, c.ToggleStreamingServerActiveInactive("Out"));
            c.GetStreamingServerSettings("Out", out s);
            Assert.Equal("Stream_Active srt://localhost/Out", s.State + " " + s.URL);
            Assert.Equal(OK, c.ToggleStreamingServerActiveInactive("Out"));
            c.GetStreamingServerSettings("Out", out s);
            Assert.Equal(Appliance.StreamingServerSettings.StreamingServerState.Stream_Inactive, s.State);

            Assert.Equal(OK, c.DeleteStreamingServer("Out"));
            Assert.DoesNotContain("Out", c.StreamingServerNames);
            Assert.Equal(NotFound, c.DeleteStreamingServer("Out"));
        }
    }
}
