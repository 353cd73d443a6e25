/*
 * Tests for tour sources, which are VirtualSource objects that cycle through named sources at one
 * interval: creating them, putting them on windows, changing, renaming and deleting them, and
 * play/pause. Each test drives an ApplianceControllerInstance and then checks the result two ways.
 * One is the Appliance directly, through the schedule listing of a window in layout "Main". The
 * other is a second controller Init'ed on the same appliance, which shows what the device kept.
 * The Steps helpers handle the waits for events raised off the test thread and build the expected
 * tour and listing values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using NetworkAPI;
using Xunit;
using static NetworkAPI.ApplianceControllerInstance;
using State = NetworkAPI.Appliance.SourceSettings.StreamState;

namespace Tests
{
    /// <summary>Steps the tour, source and schedule tests share.</summary>
    static class Steps
    {
        /// <summary>A second controller Init'ed on the same device, as after a host restart.</summary>
        public static ApplianceControllerInstance Reopen(Appliance appliance)
        {
            var controller = new ApplianceControllerInstance();
            controller.LayoutChanged += (s, e) => { };
            // Init is asserted here so that a failed reopen stops the test at this point, before
            // any later read of the device.
            Assert.Equal(InitError.Success, controller.Init(appliance, Controller.Password, false));
            return controller;
        }

        /// <summary>Runs the action and waits until the controller raised LayoutChanged count times.</summary>
        public static void LayoutChanges(ApplianceControllerInstance controller, int count, Action action)
        {
            // The countdown starts at count, and each LayoutChanged raise signals it once.
            using (var left = new CountdownEvent(count))
            {
                // Once the count reaches zero, further raises are ignored instead of calling
                // Signal again, which would throw on a CountdownEvent already at zero.
                EventHandler handler = (s, e) => { if (!left.IsSet) left.Signal(); };
                // The handler is attached before the action runs, so raises that happen during the
                // action are counted too.
                controller.LayoutChanged += handler;
                try
                {
                    action();
                    // If fewer than count raises arrive within 10 seconds, the test fails.
                    Assert.True(left.Wait(TimeSpan.FromSeconds(10)), "LayoutChanged was not raised enough");
                }
                finally
                {
                    // The handler is removed in finally, so a failed wait leaves no handler
                    // counting on this controller for later steps.
                    controller.LayoutChanged -= handler;
                }
            }
        }

        /// <summary>
        /// Adds a 960x540 window at the origin showing the source and blocks until WindowAdded is
        /// raised. The fourth AddWindow argument is the one Wall.Add passes as its overlap flag.
        /// </summary>
        public static void Show(ApplianceControllerInstance controller, string source)
        {
            Controller.WaitFor(h => controller.WindowAdded += h, h => controller.WindowAdded -= h, () => controller.AddWindow(source, new Rectangle(0, 0, 960, 540), false, true));
        }

        public static VirtualSource Tour(string name, uint interval, params string[] sources)
        {
            // The sources keep their given order, and that order is the order of the items in the
            // window's listing.
            return new VirtualSource { Name = name, Interval = interval, Sources = sources.ToList() };
        }

        /// <summary>The device's listing of a window's items, and the one a tour should give.</summary>
        public static string WindowItems(Appliance appliance, int window)
        {
            // Only layout "Main" is read, and the window index refers to that layout.
            Appliance.Layout layout;
            string listing;
            appliance.GetLayout("Main", out layout);
            layout.GetWindowScheduleItems(window, out listing);
            return listing;
        }

        public static string Listing(uint interval, params string[] sources)
        {
            // For example, Listing(10, "Input 1", "Camera") gives "Index: 0\r\nInterval(Seconds):
            // 10\r\nCommand: SetWindow <l> <w> /S:\"Input 1\"\r\n" followed by the same text with
            // Index 1 and "Camera". Every item gets the same interval, and a call with no sources
            // gives an empty string.
            return string.Concat(sources.Select((s, i) => "Index: " + i + "\r\nInterval(Seconds): " + interval + "\r\nCommand: SetWindow <l> <w> /S:\"" + s + "\"\r\n"));
        }
    }

    public class TourTests
    {
        [Fact]
        public void TourOnAWindowRunsAsIntervalItemsAndIsReadBackByTheNextInit()
        {
            Appliance appliance;
            var controller = Controller.Start(out appliance);
            Controller.OpenNewLayout(controller, "Main");
            controller.UpdateVirtualSource(Steps.Tour("Tour", 10, "Input 1", "Camera"));
            Assert.True(controller.IsSourceVirtual("Tour"));
            Assert.Contains("Tour", controller.Sources);
            Appliance.SourceSettings settings;
            controller.GetSourceSettings("Tour", out settings);
            // The audio track is on here, whereas a later test shows that a tour of only "Page"
            // has none.
            Assert.True(settings.AudioTrack);

            // LayoutChanged: the window added, then twice from the tour put on it.
            Steps.LayoutChanges(controller, 3, () => controller.AddWindow("Tour", new Rectangle(0, 0, 960, 540), false, false));
            // The device stores one schedule item per tour member, in the tour's order.
            Assert.Equal(Steps.Listing(10, "Input 1", "Camera"), Steps.WindowItems(appliance, 0));
            // The controller reports the tour itself as the window's source, not whichever member
            // is currently shown.
            Assert.Equal("Tour", controller.GetWindowSource(0));
            List<int> windows;
            Assert.True(controller.IsVirtualSourceUsed("Tour", out windows));
            Assert.Equal(new[] { 0 }, windows);

            VirtualSource read;
            // A fresh controller is used so that the tour is read back from what the device
            // stored, not from the first controller's memory.
            Steps.Reopen(appliance).GetVirtualSource("Tour", out read);
            Assert.True(read.Equals(Steps.Tour("Tour", 10, "Input 1", "Camera")));
        }

        [Fact]
        public void ChangingATourRebuildsOnlyTheWindowsShowingIt()
        {
            Appliance appliance;
            var controller = Controller.Start(out appliance);
            Controller.OpenNewLayout(controller, "Main");
            controller.UpdateVirtualSource(Steps.Tour("A", 10, "Input 1", "Camera"));
            controller.UpdateVirtualSource(Steps.Tour("B", 20, "Page"));
            // Both windows start with plain sources and are switched to tours with SetSource.
            Steps.Show(controller, "Input 1");
            Steps.Show(controller, "Input 2");
            controller.SetSource(0, "A");
            controller.SetSource(1, "B");

            // Redefining tour A with a new interval and member list rewrites window 0, while
            // window 1, which shows B, keeps B's listing.
            controller.UpdateVirtualSource(Steps.Tour("A", 5, "Page", "Input 2", "Camera"));
            Assert.Equal(Steps.Listing(5, "Page", "Input 2", "Camera"), Steps.WindowItems(appliance, 0));
            Assert.Equal(Steps.Listing(20, "Page"), Steps.WindowItems(appliance, 1));

            // Replacing the tour with a plain source empties the window's schedule, and B is then
            // no longer reported as used.
            controller.SetSource(1, "Page");
            Assert.Equal(string.Empty, Steps.WindowItems(appliance, 1));
            Assert.Equal("Page", controller.GetWindowSource(1));
            List<int> windows;
            Assert.False(controller.IsVirtualSourceUsed("B", out windows));
        }

        [Fact]
        public void RenamedOrDeletedTourFollowsItsWindowsAndIsSaved()
        {
            Appliance appliance;
            var controller = Controller.Start(out appliance);
            Controller.OpenNewLayout(controller, "Main");
            controller.UpdateVirtualSource(Steps.Tour("Tour", 10, "Input 1", "Camera"));
            Steps.Show(controller, "Input 2");
            controller.SetSource(0, "Tour");

            // Both the new source cache and the rename itself reload the layout.
            Steps.LayoutChanges(controller, 2, () => controller.RenameSource("Tour", "Loop"));
            // The rename carries over to the window that shows the tour.
            Assert.Equal("Loop", controller.GetWindowSource(0));
            Assert.True(controller.IsSourceVirtual("Loop"));
            Assert.DoesNotContain("Tour", controller.Sources);
            Assert.True(Steps.Reopen(appliance).IsSourceVirtual("Loop"));

            // After the delete, the window shows NoSource and its schedule is empty, and a
            // reopened controller finds no tours at all.
            Steps.LayoutChanges(controller, 2, () => controller.DeleteSource("Loop"));
            Assert.Equal(controller.NoSource, controller.GetWindowSource(0));
            Assert.Equal(string.Empty, Steps.WindowItems(appliance, 0));
            Assert.DoesNotContain("Loop", controller.Sources);
            Assert.Empty(Steps.Reopen(appliance).VirtualSources.Items);
        }

        [Fact]
        public void ToursWithMarkupInTheirNamesSurviveInitWithTheirAudio()
        {
            Appliance appliance;
            var controller = Controller.Start(out appliance);
            // The first name holds <, & and quotes, so its trip through the device must keep them
            // intact. The second tour has an interval of 0.
            var tours = new[] { Steps.Tour("<A & \"B\">", 7, "Page"), Steps.Tour("C", 0, "Page", "Camera") };
            foreach (var tour in tours)
                controller.UpdateVirtualSource(tour);

            var again = Steps.Reopen(appliance);
            Assert.Equal(2, again.VirtualSources.Items.Count);
            // Zip pairs the tours by position, so the order read back must match the order they
            // were written in.
            Assert.All(tours.Zip(again.VirtualSources.Items, (a, b) => a.Equals(b)), Assert.True);
            Appliance.SourceSettings html, withCamera;
            again.GetSourceSettings(tours[0].Name, out html);
            again.GetSourceSettings("C", out withCamera);
            Assert.Equal(Appliance.SourceSettings.SourceType.SourceTouring, html.Type);
            // The "Page"-only tour has no audio track, while the tour that includes "Camera" has
            // one.
            Assert.False(html.AudioTrack);
            Assert.True(withCamera.AudioTrack);
        }

        [Fact]
        public void TourPlayPauseTogglesEachOfItsSources()
        {
            Appliance appliance;
            var controller = Controller.Start(out appliance);
            Appliance.SourceSettings camera;
            controller.GetSourceSettings("Camera", out camera);
            // Camera is paused first, so the toggle can be seen to change its state.
            controller.SetSourceSettings("Camera", new Appliance.SourceSettings(camera) { State = State.Paused });
            controller.UpdateVirtualSource(Steps.Tour("Tour", 10, "Camera", "Page"));

            controller.TogglSourceTourPlayPause("Tour");
            Appliance.SourceSettings cameraNow, pageNow;
            // Both states are read from the appliance, not the controller, and both members end up
            // Playing.
            appliance.GetSettings("Camera", out cameraNow);
            appliance.GetSettings("Page", out pageNow);
            Assert.Equal(State.Playing, cameraNow.State);
            Assert.Equal(State.Playing, pageNow.State);
        }
    }
}
