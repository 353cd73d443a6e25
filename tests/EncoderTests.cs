/*
 * Drives encoder management through the controller returned by Controller.Start, checking results
 * both through the controller's calls and by reading its appliance directly. The tests cover where
 * a new encoder takes its picture from and the rename, settings, copy and delete cycle. They also
 * cover frame-rate banding and the name numbering shared by encoders, audio encoders, recordings,
 * RTSP servers and streaming servers.
 */
using System;
using System.Drawing;
using NetworkAPI;
using Xunit;
using static NetworkAPI.Appliance.CommandStatus;
using Rate = NetworkAPI.Appliance.EncoderSettings.EncoderFrameRate;

namespace Tests
{
    public class EncoderTests
    {
        [Fact]
        public void CreateEncoderFromDesktopOrSource()
        {
            Appliance a;
            var c = Controller.Start(out a);
            // A null source with an empty rectangle takes the whole desktop, which is read back
            // below as 0 0 1920 1080.
            Assert.Equal(OK, c.CreateEncoder("Wall", null, Rectangle.Empty));
            // The rectangle is given as x, y, width, height, but the region reads back as left,
            // top, right, bottom: 10 + 100 = 110 and 20 + 50 = 70.
            Assert.Equal(OK, c.CreateEncoder("Part", "Desktop", new Rectangle(10, 20, 100, 50)));
            Assert.Equal(OK, c.CreateEncoder("Cam", "Input 2", Rectangle.Empty));
            Appliance.EncoderSettings s;
            a.GetEncoderSettings("Wall", out s);
            Assert.Equal("0 0 1920 1080", string.Join(" ", s.Region.Left, s.Region.Top, s.Region.Right, s.Region.Bottom));
            a.GetEncoderSettings("Part", out s);
            Assert.Equal("10 20 110 70", string.Join(" ", s.Region.Left, s.Region.Top, s.Region.Right, s.Region.Bottom));
            c.GetEncoderSettings("Cam", out s);
            Assert.Equal("Input 2", s.SourceName);
            Assert.Equal(Rate.Enc_30fps, s.FrameRate);

            // With the capability marked unsupported on the appliance, creation returns
            // NotSupported and the controller adds no name.
            a.UnsupportedCapabilities.Add(Appliance.Capability.Encoder);
            Assert.Equal(NotSupported, c.CreateEncoder("None", "Input 1", Rectangle.Empty));
            Assert.DoesNotContain("None", c.EncoderNames);
        }

        [Fact]
        public void RenameSetCopyAndDeleteEncoder()
        {
            Appliance a;
            var c = Controller.Start(out a);
            c.CreateEncoder("Cam", "Input 1", Rectangle.Empty);
            Assert.Equal(OK, c.RenameEncoder("Cam", "Main"));
            Assert.DoesNotContain("Cam", c.EncoderNames);

            Appliance.EncoderSettings s;
            c.GetEncoderSettings("Main", out s);
            Assert.Equal("Main", s.EncoderName);
            s.FrameRate = Rate.Enc_15fps;
            s.State = Appliance.EncoderSettings.EncodingState.Enc_Active;
            Assert.Equal(OK, c.SetEncoderSettings("Main", s));
            a.GetEncoderSettings("Main", out s);
            Assert.Equal(Rate.Enc_15fps, s.FrameRate);

            // The copy keeps the source and the 15 fps rate but starts inactive, although the
            // original was made active. A second copy onto the existing name fails.
            Assert.Equal(OK, c.CopyEncoder("Main", "Copy"));
            a.GetEncoderSettings("Copy", out s);
            Assert.Equal("Input 1", s.SourceName);
            Assert.Equal(Rate.Enc_15fps, s.FrameRate);
            Assert.Equal(Appliance.EncoderSettings.EncodingState.Enc_Inactive, s.State);
            Assert.NotEqual(OK, c.CopyEncoder("Main", "Copy"));

            Assert.Equal(OK, c.DeleteEncoder("Main"));
            Assert.DoesNotContain("Main", c.EncoderNames);
            Assert.Equal(NotFound, c.DeleteEncoder("Main"));
        }

        /// <summary>
        /// Each rate maps to the highest band not above it, so 14 gives 10 fps and 49 gives 30 fps.
        /// 59 is the one value mapped upward, to 60 fps. Anything below 10 or above 60 gives
        /// Enc_Default.
        /// </summary>
        [Theory]
        [InlineData(9, Rate.Enc_Default)]
        [InlineData(10, Rate.Enc_10fps)]
        [InlineData(14, Rate.Enc_10fps)]
        [InlineData(15, Rate.Enc_15fps)]
        [InlineData(23, Rate.Enc_15fps)]
        [InlineData(24, Rate.Enc_24fps)]
        [InlineData(25, Rate.Enc_25fps)]
        [InlineData(29, Rate.Enc_25fps)]
        [InlineData(30, Rate.Enc_30fps)]
        [InlineData(49, Rate.Enc_30fps)]
        [InlineData(50, Rate.Enc_50fps)]
        [InlineData(58, Rate.Enc_50fps)]
        [InlineData(59, Rate.Enc_60fps)]
        [InlineData(60, Rate.Enc_60fps)]
        [InlineData(61, Rate.Enc_Default)]
        public void FrameRateFallsInItsBand(int rate, Rate expected)
        {
            // The conversion runs on a freshly constructed instance with no appliance behind it.
            Assert.Equal(expected, new ApplianceControllerInstance().ConvertFrameRateToEncoderFrameRate(rate));
        }

        /// <summary>Each kind numbers a new name with the first free " (n)", ignoring case and a given suffix.</summary>
        [Theory]
        [InlineData("encoder")]
        [InlineData("audio encoder")]
        [InlineData("recording")]
        [InlineData("rtsp")]
        [InlineData("streaming")]
        public void NewNameTakesTheFirstFreeNumber(string kind)
        {
            Appliance a;
            var c = Controller.Start(out a);
            c.CreateEncoder("E", "Input 1", Rectangle.Empty);
            // The two delegates bind one kind's create call and name generator, so the same steps
            // below run for all five kinds. Recordings and servers use the encoder E created
            // above.
            Func<string, Appliance.CommandStatus> create;
            Func<string, string> next;
            switch (kind)
            {
                case "encoder": create = n => c.CreateEncoder(n, "Input 1", Rectangle.Empty); next = c.GetNewEncoderName; break;
                case "audio encoder": create = n => c.CreateAudioEncoder(n, "Input 1"); next = c.GetNewAudioEncoderName; break;
                case "recording": create = n => c.CreateRecording(n, "E", "/rec", n); next = c.GetNewRecordingName; break;
                case "rtsp": create = n => c.CreateRtspServer(n, "E"); next = c.GetNewRtspServerName; break;
                default: create = n => c.CreateStreamingServer(n, "E", Appliance.StreamingServerSettings.StreamingServerType.SRT_Listener); next = c.GetNewStreamingServerName; break;
            }
            // No A exists yet, so the numbered suffix is stripped and the bare name is returned.
            Assert.Equal("A", next("A (4)"));
            Assert.Equal(OK, create("A"));
            Assert.Equal(OK, create("A (2)"));
            // A and A (2) are taken, so the suffix (5) gives way to the first free number, 1.
            Assert.Equal("A (1)", next("A (5)"));
            Assert.Equal(OK, create("A (1)"));
            // A, A (1) and A (2) are now taken. Lower-case a matches them ignoring case and gets
            // (3), keeping its own casing.
            Assert.Equal("a (3)", next("a"));
        }
    }
}
