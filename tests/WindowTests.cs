/*
 * Tests for placing, fitting, moving, querying and deleting windows, and for the marquee banner,
 * on a controller with layout "Main" open. The expected rectangles fit a wall of four 1920x1080
 * outputs in a 2x2 grid with a 20 px gap, 3860x2180 in all: for example, the second output starts
 * at x 1940 = 1920 + 20. The Wall helpers wait for WindowAdded or LayoutChanged, because the
 * controller finishes some work on pool threads. Window reads a window straight from the device so
 * that each test can compare it with the controller.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using NetworkAPI;
using Xunit;
using static NetworkAPI.ApplianceControllerInstance;

namespace Tests
{
    /// <summary>A controller with layout "Main" open, and short waits for the pool-thread work.</summary>
    public static class Wall
    {
        public static ApplianceControllerInstance Open(out Appliance appliance)
        {
            var c = Controller.Start(out appliance);
            Controller.OpenNewLayout(c, "Main");
            return c;
        }

        public static void Add(ApplianceControllerInstance c, Action add)
        {
            Controller.WaitFor(h => c.WindowAdded += h, h => c.WindowAdded -= h, add);
        }

        public static void Add(ApplianceControllerInstance c, string source, Rectangle r, bool overlap = false)
        {
            // The third AddWindow argument is false here, so the rectangle is not fitted to the
            // source.
            Add(c, () => c.AddWindow(source, r, false, overlap));
        }

        /// <summary>Runs the action and waits, on LayoutChanged, until the state is reached.</summary>
        public static void Until(ApplianceControllerInstance c, Func<bool> done, Action action)
        {
            using (var reached = new ManualResetEventSlim())
            {
                // Exceptions thrown by the check are swallowed, so a check made against a
                // half-updated state simply waits for the next raise.
                EventHandler h = (s, e) => { try { if (done()) reached.Set(); } catch { } };
                c.LayoutChanged += h;
                try
                {
                    action();
                    // The state is checked directly first, so a state the action reached without
                    // any further LayoutChanged passes at once.
                    Assert.True(done() || reached.Wait(TimeSpan.FromSeconds(10)), "state not reached");
                }
                finally { c.LayoutChanged -= h; }
            }
        }

        public static Appliance.StreamingWindow Window(Appliance a, int index, string layout = "Main")
        {
            Appliance.Layout l;
            Appliance.StreamingWindow w;
            // The layout defaults to "Main", and the window is looked up by index within it.
            a.GetLayout(layout, out l);
            l.GetWindow(index, out w);
            return w;
        }

        public static Rectangle R(int x, int y, int w, int h) { return new Rectangle(x, y, w, h); }
    }

    public class WindowTests
    {
        static Rectangle R(int x, int y, int w, int h) { return Wall.R(x, y, w, h); }

        [Theory]
        [InlineData(false, 960, 0, 960, 540)] // wall full: the top-left window is halved, the new one goes beside it
        [InlineData(true, 0, 540, 960, 540)]  // the strip under a shrunk window, cut to the output aspect ratio
        public void AddWindowPlacesTheWindowInFreeSpace(bool shrinkFirst, int x, int y, int w, int h)
        {
            Appliance a;
            var c = Wall.Open(out a);
            for (int i = 0; i < 4; i++)
                Wall.Add(c, () => c.AddWindow());
            // Four default adds fill the four outputs in order, each getting the next source.
            Assert.Equal(R(1940, 0, 1920, 1080), c.GetWindowPosition(1));
            Assert.Equal(R(1940, 1100, 1920, 1080), c.GetWindowPosition(3));
            Assert.Equal(new[] { "Input 1", "Input 2", "Camera", "Page" }, Enumerable.Range(0, 4).Select(c.GetWindowSource));
            // Without the shrink, the fifth add halves window 0 to 960x540 and puts the new window
            // at (960,0). With the shrink, window 0 is 1920x540, and the free strip below it,
            // 1920x540, is cut to 16:9 at 540 high, giving 960x540 at (0,540).
            var first = shrinkFirst ? R(0, 0, 1920, 540) : R(0, 0, 960, 540);
            if (shrinkFirst)
                c.SetPosition(0, first);
            Wall.Add(c, () => c.AddWindow());
            Assert.Equal(R(x, y, w, h), c.GetWindowPosition(4));
            // Window 0 is read from the device to confirm that its change was sent there.
            Assert.Equal(first, Wall.Window(a, 0).Position);
        }

        [Theory]
        [InlineData(1920, 1080, 1940, 0, 1920, 1080)] // moved whole to the first free output
        [InlineData(3860, 1620, 1940, 1620, 996, 560)] // only strips left: shrunk into one, keeping the aspect ratio
        public void AddWindowRelocatesTheWindowsItCovers(int w, int h, int x0, int y0, int w0, int h0)
        {
            Appliance a;
            var c = Wall.Open(out a);
            Wall.Add(c, "Input 1", R(0, 0, 1920, 1080));
            Wall.Add(c, "Page", R(0, 0, w, h));
            Assert.Equal(R(0, 0, w, h), c.GetWindowPosition(1));
            // A 1920x1080 window at the origin covers exactly output 0, so window 0 moves whole to
            // (1940,0). A 3860x1620 window leaves only strips 560 high, so window 0 shrinks to
            // 996x560 (560 * 16 / 9 = 995.6, rounded) and is placed at (1940,1620).
            Assert.Equal(R(x0, y0, w0, h0), c.GetWindowPosition(0));
            Assert.Equal(R(x0, y0, w0, h0), Wall.Window(a, 0).Position);
        }

        [Theory]
        [InlineData("Input 2", 1000, 1000, 0, 219, 1000, 562)]
        [InlineData("Input 2", 1000, 400, 144, 0, 711, 400)]
        [InlineData("", 1000, 1000, 0, 0, 1000, 1000)] // no source size: rectangle kept
        public void AddWindowFitsTheSourceAspectRatio(string source, int w, int h, int x1, int y1, int w1, int h1)
        {
            Appliance a;
            var c = Wall.Open(out a);
            // The numbers fit a 16:9 source: 1000x1000 becomes 1000x562 centred at y 219 = (1000 -
            // 562) / 2, and 1000x400 becomes 711x400 at x 144. The wait covers both the window
            // count and the position on the device.
            Wall.Until(c, () => c.WindowsCount == 1 && Wall.Window(a, 0).Position == R(x1, y1, w1, h1),
                () => c.AddWindow(source, R(0, 0, w, h), true, false));
            Assert.Equal(R(x1, y1, w1, h1), c.GetWindowPosition(0));
        }

        [Theory]
        [InlineData("cancel", 1920, 1080)]
        [InlineData("overlap", 1920, 1080)]
        [InlineData("keep", 3860, 2180)]   // no room to relocate, windows kept: nothing added
        [InlineData("delete", 3860, 2180)] // no room to relocate, others deleted: only the new window
        public void ObstructionAnswersDecideTheAdd(string answer, int w, int h)
        {
            Appliance a;
            var c = Wall.Open(out a);
            var first = R(0, 0, 1920, 1080);
            var rect = R(0, 0, w, h);
            Wall.Add(c, "Input 1", first);
            // A window covering another one raises RelocateWindowRequested, whose answer either
            // cancels the add or allows the overlap. A window as large as the whole wall raises
            // DeleteAllRequested instead.
            c.RelocateWindowRequested += (s, e) => { e.Canceled = answer == "cancel"; e.OverlapAllowed = answer == "overlap"; };
            c.DeleteAllRequested += (s, e) => e.ShouldDelete = answer == "delete";
            // Only the answers that add a window wait for WindowAdded, because for the others no
            // WindowAdded is expected.
            if (answer == "overlap" || answer == "delete")
                Wall.Add(c, "Page", rect);
            else
                c.AddWindow("Page", rect, false, false);
            // An allowed overlap keeps both windows. Cancel and keep leave only the first window.
            // Delete leaves the new window alone at index 0.
            Assert.Equal(answer == "overlap" ? 2 : 1, c.WindowsCount);
            Assert.Equal(answer == "delete" ? rect : first, c.GetWindowPosition(0));
            Assert.Equal(answer == "delete" ? "Page" : "Input 1", Wall.Window(a, 0).Source);
        }

        [Fact]
        public void SetPositionMovesTheWindowAndPushesAsideWhatItCovers()
        {
            Appliance a;
            var c = Wall.Open(out a);
            Wall.Add(c, "Input 1", R(0, 0, 1920, 1080));
            Wall.Add(c, "Page", R(1940, 0, 1920, 1080));
            // Window 1 takes window 0's place, and window 0 is pushed to (1940,0), the spot window
            // 1 vacated.
            Assert.True(c.SetPosition(1, R(0, 0, 1920, 1080)));
            Assert.Equal(R(0, 0, 1920, 1080), Wall.Window(a, 1).Position);
            Assert.Equal(R(1940, 0, 1920, 1080), Wall.Window(a, 0).Position);
            Assert.Equal(R(1940, 0, 1920, 1080), c.GetWindowPosition(0));
        }

        [Fact]
        public void WindowsAreQueriedEditedAndDeleted()
        {
            Appliance a;
            var c = Wall.Open(out a);
            Wall.Add(c, "Input 1", R(0, 0, 1920, 1080));
            Wall.Add(c, "Input 2", R(960, 540, 1920, 1080), true);
            Wall.Add(c, "Page", R(2900, 1700, 800, 450));
            // The point lies in both window 0 and window 1, and the index returned is 1, the one
            // added later, which sits on top.
            Assert.Equal(1, c.WindowIndexFromPoint(new Point(1000, 600)));
            Assert.Equal(0, c.WindowIndexFromPoint(new Point(10, 10)));
            // The point lies in no window, and the invalid index gives NoSource when asked for its
            // source.
            Assert.Equal(InvalidWindowIndex, c.WindowIndexFromPoint(new Point(3000, 1000)));
            Assert.Equal(c.NoSource, c.GetWindowSource(InvalidWindowIndex));
            Assert.Equal(new[] { 0, 1, 2 }, Enumerable.Range(0, 3).Select(c.GetWindowZ));
            c.SetSource(1, c.NoSource);
            c.SetSource(2, "Camera");
            Assert.Equal(new[] { "Input 1", c.NoSource, "Camera" }, Enumerable.Range(0, 3).Select(c.GetWindowSource));
            // On the device, a window with NoSource has an empty source string.
            Assert.Equal("", Wall.Window(a, 1).Source);
            c.SetScalingFiltering(2, Appliance.ScalingFiltering.Sharp);
            Assert.Equal(Appliance.ScalingFiltering.Sharp, c.GetScalingFiltering(2));
            c.DeleteWindow(0);
            // Deleting window 0 shifts the later windows down, so "Camera" moves from index 2 to
            // index 1.
            Assert.Equal("Camera", c.GetWindowSource(1));
            c.DeleteAllWindowButOne(1);
            Assert.Equal(1, c.WindowsCount);
            // The kept window retains its rectangle and becomes index 0.
            Assert.Equal(R(2900, 1700, 800, 450), c.GetWindowPosition(0));
            Assert.Equal("Camera", Wall.Window(a, 0).Source);
        }

        [Fact]
        public void MarqueeIsAddedReadBackAndDeleted()
        {
            Appliance a;
            var c = Wall.Open(out a);
            var heights = new List<int>();
            c.MarqueeFontSizeRequired += (s, e) => heights.Add(e.Height);
            c.SetMarquee(new Appliance.TextOverlay { Text = "News", BackgroundColor = "0000FF" }, 200, MarqueeLocation.Bottom, true);
            // Switching to another layout and back reloads "Main", so the checks that follow read
            // what the device stored for the banner.
            Controller.OpenNewLayout(c, "Other");
            Controller.WaitFor(h => c.LayoutChanged += h, h => c.LayoutChanged -= h, () => c.LayoutName = "Main");
            Appliance.TextOverlay text;
            int height;
            MarqueeLocation where;
            bool transparent;
            Assert.True(c.GetMarquee(out text, out height, out where, out transparent));
            Assert.Equal(("News", 200, MarqueeLocation.Bottom, true), (text.Text, height, where, transparent));
            // A bottom banner spans the full 3860 width and ends at the wall's bottom edge: 2180 -
            // 200 = 1980.
            Assert.Equal(R(0, 1980, 3860, 200), c.GetWindowPosition(c.MarqueeIndex));
            List<Appliance.TextOverlay> overlays;
            c.GetWindowTextOverlays(c.MarqueeIndex, out overlays);
            Assert.Equal("News", overlays.Single().Text);
            c.SetPosition(c.MarqueeIndex, R(0, 0, 3860, 300), true);
            // By this point the font-size event has been raised with 200 and then with 300,
            // following the banner's height.
            Assert.Equal(new[] { 200, 300 }, heights);
            c.DeleteMarquee();
            Assert.False(c.GetMarquee(out text));
            // The banner counts as a window, so deleting it leaves none.
            Assert.Equal(0, c.WindowsCount);

            // Windows [Camera, banner, Input 2]: deleting all but Camera deletes the banner too.
            Wall.Add(c, "Camera", R(0, 400, 900, 500));
            c.SetMarquee(new Appliance.TextOverlay { Text = "Old" }, 100, MarqueeLocation.Top, false);
            Wall.Add(c, "Input 2", R(1000, 400, 900, 500));
            // Keeping only "Camera" removes the banner too, and MarqueeIndex then reads -1.
            c.DeleteAllWindowButOne(0);
            Assert.Equal(-1, c.MarqueeIndex);
            Assert.False(c.GetMarquee(out text));
            c.SetMarquee(new Appliance.TextOverlay { Text = "New" }, 100, MarqueeLocation.Top, false);
            // The windows are now "Camera" and the new banner at index 1, so keeping index 1
            // leaves the banner as window 0.
            c.DeleteAllWindowButOne(1);
            Assert.Equal(0, c.MarqueeIndex);
        }
    }
}
