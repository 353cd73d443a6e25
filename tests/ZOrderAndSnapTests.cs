/*
 * Tests for z-order commands, the checks that allow them, the banner staying on top, drag and
 * resize snapping, and where a dragged banner lands. Z reads each window's z-order from the
 * controller by index, and DeviceZ reads the same values from the device's "Main" windows, so each
 * case can check that the two agree. Stack builds three windows: two that do not touch and a third
 * overlapping both, with z-orders 0, 1 and 2 in the order they were added.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using NetworkAPI;
using Xunit;
using static NetworkAPI.ApplianceControllerInstance;

namespace Tests
{
    public class ZOrderAndSnapTests
    {
        static Rectangle R(int x, int y, int w, int h) { return Wall.R(x, y, w, h); }

        static int[] Z(ApplianceControllerInstance c) { return Enumerable.Range(0, c.WindowsCount).Select(c.GetWindowZ).ToArray(); }

        static int[] DeviceZ(Appliance a)
        {
            Appliance.Layout layout;
            List<Appliance.StreamingWindow> windows;
            // The device list is compared element by element with Z, so it must come back in
            // window index order.
            a.GetLayoutAndWindows("Main", out layout, out windows);
            return windows.Select(w => w.Z).ToArray();
        }

        // Back to front: 0 and 1 apart, 2 overlapping both.
        static ApplianceControllerInstance Stack(out Appliance a)
        {
            var c = Wall.Open(out a);
            Wall.Add(c, "Input 1", R(0, 0, 1000, 600));
            Wall.Add(c, "Input 2", R(1100, 0, 800, 600));
            Wall.Add(c, "Page", R(500, 0, 1000, 600), true);
            return c;
        }

        [Theory]
        [InlineData("front 0", 2, 0, 1)]
        [InlineData("back 2", 1, 2, 0)]
        [InlineData("forward 0", 2, 0, 1)] // passes 1, which it does not overlap
        [InlineData("backward 2", 0, 2, 1)]
        [InlineData("z 0 1", 1, 0, 2)]
        [InlineData("z 2 1", 0, 2, 1)]
        public void ZOrderCommandsShiftTheOtherWindows(string command, int z0, int z1, int z2)
        {
            Appliance a;
            var c = Stack(out a);
            var p = command.Split(' ');
            int i = int.Parse(p[1]);
            // The step commands move a window past the next window in z-order that overlaps it.
            // "forward 0" skips window 1, which does not overlap window 0, and lands above window
            // 2, giving [2,0,1]. "backward 2" swaps only with window 1, giving [0,2,1].
            // ChangeZOrder sets a z-order directly, shifting the window that held it.
            switch (p[0])
            {
                case "front": c.BringToFront(i); break;
                case "back": c.SendToBack(i); break;
                case "forward": c.BringForward(i); break;
                case "backward": c.SendBackward(i); break;
                default: c.ChangeZOrder(i, int.Parse(p[2])); break;
            }
            Assert.Equal(new[] { z0, z1, z2 }, Z(c));
            Assert.Equal(Z(c), DeviceZ(a));
        }

        [Fact]
        public void CanChecksNeedAnOverlappingNeighbour()
        {
            Appliance a;
            var c = Stack(out a);
            // Window 2 is on top, and window 1 has only window 0 below it, which it does not
            // overlap, so it cannot be sent backward.
            Assert.Equal(new[] { true, true, false }, Enumerable.Range(0, 3).Select(c.CanBringForward));
            Assert.Equal(new[] { false, false, true }, Enumerable.Range(0, 3).Select(c.CanSendBackward));
            Assert.True(c.CanBringToFront(0) && c.CanSendToBack(2));
            // Once the device reports no Window_Zindex capability, the step checks return false.
            a.UnsupportedCapabilities.Add(Appliance.Capability.Window_Zindex);
            Assert.False(c.CanBringForward(0) || c.CanSendBackward(2));
        }

        [Fact]
        public void MarqueeStaysInFront()
        {
            Appliance a;
            var c = Wall.Open(out a);
            Wall.Add(c, "Input 1", R(0, 0, 1000, 600));
            c.SetMarquee(new Appliance.TextOverlay(), 100, MarqueeLocation.Top, false);
            Assert.False(c.CanBringForward(0) || c.CanBringForward(1) || c.CanSendBackward(1)); // only the banner is above 0
            // The new window must go below the banner, so the wait is for the banner, at index 1,
            // to reach z-order 2.
            Wall.Until(c, () => c.WindowsCount == 3 && c.GetWindowZ(1) == 2, () => c.AddWindow("Page", R(500, 0, 1000, 600), false, true));
            c.BringForward(0);
            // Window 0 passes the overlapping "Page" window but not the banner: [1,2,0]. Bringing
            // "Page" to the front stops just below the banner: [0,2,1].
            Assert.Equal(new[] { 1, 2, 0 }, Z(c));
            c.BringToFront(2);
            Assert.Equal(new[] { 0, 2, 1 }, Z(c));

            // A delete and an add across the banner, then the layout read back from the device.
            c.DeleteWindow(0);
            // After the delete, the banner is window 0, and the new window is again placed below
            // it.
            Wall.Until(c, () => c.WindowsCount == 3 && c.GetWindowZ(0) == 2, () => c.AddWindow("Camera", R(0, 0, 800, 450), false, true));
            Assert.Equal(Z(c), DeviceZ(a));
            Controller.OpenNewLayout(c, "Other");
            Controller.WaitFor(h => c.LayoutChanged += h, h => c.LayoutChanged -= h, () => c.LayoutName = "Main");
            // After the layout is reloaded from the device, the banner is still index 0 with the
            // top z-order.
            Assert.Equal((0, 2), (c.MarqueeIndex, c.GetWindowZ(0)));
        }

        [Theory]
        [InlineData(-70, -80, false, -100, -100)] // top-left 36 px from the output corner: snaps
        [InlineData(-70, -61, false, -100, -100)] // 49.2 px: snaps
        [InlineData(-70, -60, false, -70, -60)]   // exactly 50 px: stays
        [InlineData(-70, -80, true, -70, -80)]    // snapping suspended
        [InlineData(110, 740, false, 100, 750)]   // bottom-left meets the other window's top-left
        [InlineData(-500, -500, true, -100, -100)] // kept on the wall
        public void DragSnapsWithin50Pixels(int dx, int dy, bool suspend, int x, int y)
        {
            Appliance a;
            var c = Wall.Open(out a);
            Wall.Add(c, "Input 1", R(100, 100, 800, 450));
            Wall.Add(c, "Page", R(200, 1300, 800, 450));
            c.SuspendSnapping = suspend;
            var t = new Point(dx, dy);
            // The window is at (100,100), so an offset of (-70,-80) puts its corner at (30,20), 36
            // px from the output corner (0,0). That is within reach, so the offset becomes
            // (-100,-100). At exactly 50 px the offset is kept. In the last case the window is
            // kept on the wall even with snapping suspended.
            c.ComputeAdjustedOffset(0, ref t, new PointF(1, 1));
            Assert.Equal(new Point(x, y), t);
        }

        [Theory]
        [InlineData(800, 450, 1.15f, 960, 540)]     // nearest of quarter, half and whole output
        [InlineData(800, 450, 1.02f, 800, 450)]     // no size nearer than the drag: kept
        [InlineData(1920, 1080, 1.9f, 3860, 2180)]  // beyond one output: whole outputs with their gaps
        public void ResizeSnapsToOutputSizes(int w, int h, float scale, int w1, int h1)
        {
            Appliance a;
            var c = Wall.Open(out a);
            Wall.Add(c, "Input 1", R(0, 0, w, h));
            PointF s;
            Point offset;
            // 800x450 x 1.15 is 920x517.5, which snaps to 960x540. At x 1.02, 816x459, the
            // original size is kept. 1920x1080 x 1.9 snaps to the whole wall, gaps included, and
            // the offset stays zero for a window at the origin.
            c.ComputeAdjustedScale(0, new PointF(scale, scale), out s, out offset);
            Assert.Equal(new Size(w1, h1), new Size((int)Math.Round(w * s.X), (int)Math.Round(h * s.Y)));
            Assert.Equal(Point.Empty, offset);
        }

        [Theory]
        [InlineData(726, 0, MarqueeLocation.Top)]
        [InlineData(727, 990, MarqueeLocation.Middle)]
        [InlineData(1452, 990, MarqueeLocation.Middle)]
        [InlineData(1453, 1980, MarqueeLocation.Bottom)]
        public void DraggedMarqueeLandsInATopMiddleOrBottomSlot(int dy, int top, MarqueeLocation slot)
        {
            Appliance a;
            var c = Wall.Open(out a);
            c.SetMarquee(new Appliance.TextOverlay(), 200, MarqueeLocation.Top, false);
            var t = new Point(40, dy);
            // Only the vertical position counts for the banner, and x is forced to 0. The slot
            // boundaries fall between 726 and 727 and between 1452 and 1453. The middle slot is at
            // (2180 - 200) / 2 = 990.
            c.ComputeAdjustedOffset(c.MarqueeIndex, ref t, new PointF(1, 1));
            Assert.Equal(new Point(0, top), t);
            c.SetMarquee(new Appliance.TextOverlay(), 200, slot, false);
            Assert.Equal(R(0, top, 3860, 200), c.GetWindowPosition(c.MarqueeIndex));
            Appliance.TextOverlay text;
            int height;
            MarqueeLocation where;
            bool transparent;
            c.GetMarquee(out text, out height, out where, out transparent);
            Assert.Equal(slot, where);
        }
    }
}
