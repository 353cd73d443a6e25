using System;
using System.Collections.Generic;
using System.Drawing;
using NetworkAPI;
using Xunit;
using static NetworkAPI.Appliance.CommandStatus;

namespace Tests
{
    public class AudioTests
    {
        private const string P = ApplianceControllerInstance.MCAudioTrackNamePrefix;

        /// <summary>A controller editing layout "Main" with one window a source, side by side.</summary>
        private static ApplianceControllerInstance Wall(out Appliance a, params string[] sources)
        {
            var c = Controller.Start(out a);
            Controller.OpenNewLayout(c, "Main");
            // The lambda reads i while WaitFor is still running it, so each AddWindow sees its own
            // index; waiting on WindowAdded makes the window exist before the next step.
            for (int i = 0; i < sources.Length; i++)
                Controller.WaitFor(h => c.WindowAdded += h, h => c.WindowAdded -= h, () => c.AddWindow(sources[i], new Rectangle(i * 1000, 0, 900, 500), false, true));
            return c;
        }

        /// <summary>
        /// Both device calls must return OK; the window is mapped last, after the track exists with
        /// its source set.
        /// </summary>
        private static void Track(ApplianceControllerInstance c, int window, string track, string source)
        {
            Assert.Equal(OK, c.CreateAudioTrack(track));
            Assert.Equal(OK, c.SetAudioTrackSettings(track, new Appliance.AudioTrackSettings { AudioTrackName = track, SourceName = source }));
            c.SetWindowClientAudioTrackName(window, track);
        }

        private static string[] DeviceTracks(Appliance a)
        {
            string[] names;
            a.GetAudioTrackNames(out names);
            return names;
        }

        [Fact]
        public void AudioEncoderLifecycle()
        {
            Appliance a;
            var c = Controller.Start(out a);
            Assert.Equal(OK, c.CreateAudioEncoder("Mic", "Input 1"));
            Assert.Equal(OK, c.RenameAudioEncoder("Mic", "Voice"));
            Assert.DoesNotContain("Mic", c.AudioEncoderNames);
            Appliance.AudioEncoderSettings s;
            c.GetAudioEncoderSettings("Voice", out s);
            // After the rename, "Voice" + " " + "Input 1" shows that both the new name and the
            // source came back.
            Assert.Equal("Voice Input 1", s.AudioEncoderName + " " + s.SourceName);

            Assert.Equal(OK, c.CopyAudioEncoder("Voice", "Copy"));
            a.GetAudioEncoderSettings("Copy", out s);
            Assert.Equal("Input 1", s.SourceName);
            Assert.Contains("Copy", c.AudioEncoderNames);
            // A second copy onto the existing name "Copy" must fail.
            Assert.NotEqual(OK, c.CopyAudioEncoder("Voice", "Copy"));

            Assert.Equal(OK, c.DeleteAudioEncoder("Voice"));
            Assert.Equal(NotFound, a.GetAudioEncoderSettings("Voice", out s));
            // This status is ignored; the test only expects an empty SourceName for the deleted
            // encoder.
            c.GetAudioEncoderSettings("Voice", out s);
            Assert.Equal("", s.SourceName);

            a.UnsupportedCapabilities.Add(Appliance.Capability.Audio);
            Assert.Equal(NotSupported, c.CreateAudioEncoder("None", "Input 1"));
        }

        [Fact]
        public void CreateSetAndDeleteAudioTrack()
        {
            Appliance a;
            var c = Wall(out a);
            Assert.Equal(OK, c.CreateAudioTrack("T"));
            Assert.Equal(OK, c.SetAudioTrackSettings("T", new Appliance.AudioTrackSettings { AudioTrackName = "T", SourceName = "Input 1" }));
            c.SetAudioTrackSettings("T", new Appliance.AudioTrackSettings { SourceName = "Input 2" }); // no track name: the device is left alone
            Appliance.AudioTrackSettings s;
            // The device still holds "Input 1", so the second settings call changed nothing there.
            a.GetAudioTrackSettings("T", out s);
            Assert.Equal("Input 1", s.SourceName);

            Assert.Equal(OK, c.DeleteAudioTrack("T"));
            Assert.Empty(c.AudioTrackNames);
            Assert.Empty(DeviceTracks(a));
        }

        [Fact]
        public void WindowAudioTrackIsKeptOnTheLayout()
        {
            Appliance a;
            var c = Wall(out a, "Input 1");
            int changes = 0;
            c.AudioTrackMapChanged += (s, e) => changes++;
            // Setting the same track twice raises AudioTrackMapChanged only once, so changes stays
            // 1.
            c.SetWindowClientAudioTrackName(0, "T");
            c.SetWindowClientAudioTrackName(0, "T");
            Assert.Equal(1, changes);

            // The mapping belongs to "Main": in the new layout, window 0 reads "" after sync, and
            // switching back restores "T".
            Controller.OpenNewLayout(c, "Other");
            c.SyncToWindowClientAudio();
            Assert.Equal("", c.GetWindowClientAudioTrackName(0));
            Controller.WaitFor(h => c.LayoutChanged += h, h => c.LayoutChanged -= h, () => c.LayoutName = "Main");
            c.SyncToWindowClientAudio();
            Assert.Equal("T", c.GetWindowClientAudioTrackName(0));

            c.DeleteWindowClientAudio(0);
            // Deleting the window's audio counts as a second map change.
            Assert.Equal(2, changes);
            c.SyncToWindowClientAudio();
            Assert.Equal("", c.GetWindowClientAudioTrackName(0));
        }

        /// <summary>
        /// Tracks for another layout ("Other") or another source ("Input 2") are ignored, and the
        /// index is the lowest free one from 1. Used "1,2,4" gives 3, "2,3" gives 1, and "1,x,2"
        /// gives 3 because the non-numeric "x" takes no slot.
        /// </summary>
        [Theory]
        [InlineData("", 1)]
        [InlineData("1,2,4", 3)]
        [InlineData("2,3", 1)]
        [InlineData("1,x,2", 3)]
        public void NextAudioTrackIndexFillsTheFirstGap(string used, int expected)
        {
            Appliance a;
            var c = Controller.Start(out a);
            c.CreateAudioTrack(P + "Other_Input 1_1");
            c.CreateAudioTrack(P + "Main_Input 2_1");
            // RemoveEmptyEntries makes the "" row create no Main tracks, so the answer is 1.
            foreach (var n in used.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                c.CreateAudioTrack(P + "Main_Input 1_" + n);
            Assert.Equal(expected, c.GetNextUnusedAudioTrackIndex("Main", "Input 1"));
        }

        [Fact]
        public void CopyLayoutGivesTheCopyItsOwnTracks()
        {
            Appliance a;
            var c = Wall(out a, "Input 1");
            Track(c, 0, P + "Main_Input 1_1", "Input 1");
            a.UnsupportedCapabilities.Add(Appliance.Capability.AudioTracks_Multiple_Outputs);
            // The copy is expected to get its own track, with "Main" replaced by "Copy" in the
            // name and the same source.
            c.CopyLayout("Main", "Copy");

            string copied = P + "Copy_Input 1_1";
            Appliance.AudioTrackSettings s;
            Assert.Equal(OK, a.GetAudioTrackSettings(copied, out s));
            Assert.Equal("Input 1", s.SourceName);
            Appliance.Layout copy;
            List<string> tracks;
            a.GetLayout("Copy", out copy);
            copy.GetLayoutAudioTracks(out tracks);
            Assert.Equal(new[] { copied }, tracks);
            // This overload reads the mapping from the given layout, without opening it for
            // editing.
            Assert.Equal(copied, c.GetWindowClientAudioTrackName(0, copy));
        }

        /// <summary>
        /// Only the generated "Main" track is deleted from the device, but the layout's track list
        /// is emptied of both names and both windows lose their mapping.
        /// </summary>
        [Fact]
        public void ClearLayoutAudioTracksDeletesOnlyItsOwnTracks()
        {
            Appliance a;
            var c = Wall(out a, "Input 1", "Input 2");
            Track(c, 0, P + "Main_Input 1_1", "Input 1");
            Track(c, 1, "Shared", "Input 2");
            Appliance.Layout main;
            List<string> tracks;
            a.GetLayout("Main", out main);
            main.SetAudioTracks(new List<string> { P + "Main_Input 1_1", "Shared" });
            c.ClearLayoutAudioTracks();
            Assert.Equal(new[] { "Shared" }, DeviceTracks(a));
            main.GetLayoutAudioTracks(out tracks);
            Assert.Empty(tracks);
            c.SyncToWindowClientAudio();
            // The joined text is "" only if both windows have empty track names.
            Assert.Equal("", c.GetWindowClientAudioTrackName(0) + c.GetWindowClientAudioTrackName(1));
        }

        [Fact]
        public void AudioOutputsSplitIntoIndexAndName()
        {
            Appliance a;
            var c = Controller.Start(out a);
            // Each output string is an index, a space and a name; "12 HDMI 1" becomes 12 and "HDMI
            // 1", so the name keeps its own spaces.
            a.AudioOutputs = new[] { "0 Speakers", "12 HDMI 1" };
            int[] indexes;
            string[] names;
            Assert.Equal(OK, c.GetAllAudioOutputs(out indexes, out names));
            Assert.Equal(new[] { 0, 12 }, indexes);
            Assert.Equal(new[] { "Speakers", "HDMI 1" }, names);
        }

        [Fact]
        public void DeletingASourceDeletesItsTracks()
        {
            Appliance a;
            // Window 0 shows "Input 2" and window 1 shows "Input 1", so removing the source should
            // clear only window 0's track.
            var c = Wall(out a, "Input 2", "Input 1");
            string gone = P + "Main_Input 2_1", kept = P + "Main_Input 1_1";
            Track(c, 0, gone, "Input 2");
            Track(c, 1, kept, "Input 1");
            Appliance.Layout main;
            a.GetLayout("Main", out main);
            main.SetAudioTracks(new List<string> { gone, kept });

            c.DeleteSource("Input 2");
            Assert.Equal(new[] { kept }, DeviceTracks(a));
            List<string> tracks;
            main.GetLayoutAudioTracks(out tracks);
            Assert.Equal(new[] { kept }, tracks);
            c.SyncToWindowClientAudio();
            Assert.Equal("", c.GetWindowClientAudioTrackName(0));
            Assert.Equal(kept, c.GetWindowClientAudioTrackName(1));
        }

        /// <summary>
        /// Deleting "Main" removes its generated track but leaves "Shared" on the device and in the
        /// controller's list.
        /// </summary>
        [Fact]
        public void DeletingALayoutDeletesItsOwnTracks()
        {
            Appliance a;
            var c = Wall(out a, "Input 1", "Input 2");
            Track(c, 0, P + "Main_Input 1_1", "Input 1");
            Track(c, 1, "Shared", "Input 2");
            c.DeleteLayout("Main");
            Assert.Equal(new[] { "Shared" }, DeviceTracks(a));
            Assert.Equal(new[] { "Shared" }, c.AudioTrackNames);
        }
    }
}
