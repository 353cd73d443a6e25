/*
 * Checks that keyboard, mouse and directory calls made on the controller reach its appliance, and
 * that the root listing decides IsLinuxController. It also checks that colour strings convert both
 * ways between Color and hex text.
 */
using System.Drawing;
using Matrox.Extensions;
using NetworkAPI;
using Xunit;

namespace Tests
{
    public class InputAndColourTests
    {
        [Fact]
        public void RemoteInputAndDirReachAppliance()
        {
            var c = Controller.Start(out var a);
            c.Keyboard(30, Appliance.KeyState.Down);
            // The optional third argument is recorded as a target window, and Mouse called with
            // true, false is recorded as Left.
            c.Keyboard(30, Appliance.KeyState.Up, 2);
            c.Mouse(new Point(10, 20), true, false, -1);
            Assert.Equal(new[] { "Key 30 Down", "Key 30 Up window 2", "Mouse 10,20 Left wheel -1" }, a.ReceivedInput);
            Assert.Equal(Appliance.CommandStatus.OK, c.Dir("/", out var items));
            Assert.Equal(new[] { "<Images>", "<Layouts>" }, items);
        }

        [Theory]
        [InlineData("<Images>", false)]
        [InlineData("<lib>", true)]
        [InlineData(null, true)]
        public void LinuxControllerFromRootListing(string entry, bool linux)
        {
            var c = Controller.Start(out var a);
            // A root entry of <lib>, or no directory map at all, makes the controller count as
            // Linux; <Images> does not.
            a.Directories = entry == null ? null : new System.Collections.Generic.Dictionary<string, string[]> { { "/", new[] { "<Data>", entry } } };
            Assert.Equal(linux, c.IsLinuxController);
        }

        [Fact]
        public void ColourStringsRoundTrip()
        {
            var colour = Color.FromArgb(0x12, 0x34, 0x56);
            Assert.Equal("0x00563412", colour.ToBGRString());
            Assert.Equal("0x00123456", colour.ToRGBString());
            Assert.Equal(colour, ColorExtensions.FromBGRString(colour.ToBGRString()));
            Assert.Equal(colour, ColorExtensions.FromRGBString(colour.ToRGBString()));
        }

        /// <summary>
        /// Text without the 0x prefix yields 00FFFFFF from both parsers, and an upper-case 0X is
        /// accepted. The input's alpha byte is dropped and the result is opaque, so 0xAA563412 read
        /// as BGR gives FF123456.
        /// </summary>
        [Theory]
        [InlineData("123456", "00FFFFFF", "00FFFFFF")]
        [InlineData("0X0000FF", "FFFF0000", "FF0000FF")]
        [InlineData("0xAA563412", "FF123456", "FF563412")]
        public void ColourStringEdges(string text, string fromBgr, string fromRgb)
        {
            Assert.Equal(fromBgr, ColorExtensions.FromBGRString(text).ToArgb().ToString("X8"));
            Assert.Equal(fromRgb, ColorExtensions.FromRGBString(text).ToArgb().ToString("X8"));
        }
    }
}
