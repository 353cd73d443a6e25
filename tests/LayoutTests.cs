/*
 * Covers layout management on the controller: copying, renaming and deleting layouts, and opening
 * one into the controller's window list. It also covers showing a layout on the appliance as
 * active, clearing it, and numbering new names. Show assigns ActiveLayoutName through
 * Controller.WaitFor, passing it the subscribe and unsubscribe steps for ActiveLayoutChanged.
 */
using NetworkAPI;
using Xunit;

namespace Tests
{
    public class LayoutTests
    {
        static void Show(ApplianceControllerInstance c, string name)
        {
            Controller.WaitFor(h => c.ActiveLayoutChanged += h, h => c.ActiveLayoutChanged -= h, () => c.ActiveLayoutName = name);
        }

        [Fact]
        public void LayoutsAreCopiedRenamedAndDeleted()
        {
            Appliance a;
            var c = Wall.Open(out a);
            Wall.Add(c, "Page", Wall.R(0, 0, 960, 540));
            Show(c, "Main");
            // The copy of Main is named Main (1), and its window keeps the Page source.
            var copy = c.GetNewLayoutName("Main");
            c.CopyLayout("Main", copy);
            Assert.Equal("Main (1)", copy);
            Assert.Equal("Page", Wall.Window(a, 0, copy).Source);
            // Renaming the layout that is both open and shown updates both names and leaves it
            // current.
            c.RenameLayout("Main", "Lobby");
            Assert.Equal(("Lobby", "Lobby"), (c.LayoutName, c.ActiveLayoutName));
            Assert.True(c.IsCurrent);
            // Name lookups ignore case, and the old name is gone after the rename.
            Assert.False(c.IsLayoutAlreadyExist("main"));
            Assert.True(c.IsLayoutAlreadyExist("LOBBY"));
            c.DeleteLayout(copy);
            Assert.Equal(new[] { "Lobby" }, c.Layouts);
        }

        [Fact]
        public void OpeningALayoutLoadsItsWindows()
        {
            Appliance a;
            var c = Wall.Open(out a);
            Wall.Add(c, "Page", Wall.R(0, 0, 960, 540));
            Controller.OpenNewLayout(c, "Other");
            Assert.Equal(0, c.WindowsCount);
            string left = null;
            // LayoutSelectionChanged carries the layout being left, here the empty Other.
            c.LayoutSelectionChanged += (s, e) => left = e.PreviousLayout;
            Controller.WaitFor(h => c.LayoutChanged += h, h => c.LayoutChanged -= h, () => c.LayoutName = "Main");
            Assert.Equal("Other", left);
            Assert.Equal(1, c.WindowsCount);
            Assert.Equal("Page", c.GetWindowSource(0));
            // An unknown name leaves the controller on NoLayout.
            c.LayoutName = "Missing";
            Assert.Equal(c.NoLayout, c.LayoutName);
        }

        [Fact]
        public void ActiveLayoutIsShownAndNoLayoutClearsTheWall()
        {
            Appliance a;
            var c = Wall.Open(out a);
            string shown;
            Show(c, "Main");
            a.GetCurrentLayout(out shown);
            Assert.Equal("Main", shown);
            Assert.True(c.IsCurrent);
            // Showing NoLayout blanks the appliance's current layout and clears IsCurrent, yet
            // Main stays in the layout list.
            Show(c, c.NoLayout);
            a.GetCurrentLayout(out shown);
            Assert.Equal("", shown);
            Assert.False(c.IsCurrent);
            Assert.Equal(new[] { "Main" }, c.Layouts);
        }

        [Theory]
        [InlineData(true, "C")]  // the active one
        [InlineData(false, "B")] // none active: the first left
        public void DeletingTheOpenLayoutOpensAnother(bool cShown, string opened)
        {
            Appliance a;
            var c = Controller.Start(out a);
            Controller.OpenNewLayout(c, "A");
            c.CreateLayout("B");
            c.CreateLayout("C");
            if (cShown)
                Show(c, "C");
            // Deleting the open layout A opens the shown layout C. When no layout is shown, it
            // opens the first remaining one, B.
            c.DeleteLayout("A");
            Assert.Equal(opened, c.LayoutName);
            Assert.Equal(new[] { "B", "C" }, c.Layouts);
        }

        [Theory]
        [InlineData("Main", "Main (2)")]
        [InlineData("MAIN (7)", "MAIN (2)")]
        [InlineData("Other (3)", "Other")]
        public void NewLayoutNameTakesTheFirstFreeNumber(string name, string expected)
        {
            Appliance a;
            var c = Controller.Start(out a);
            c.CreateLayout("Main");
            c.CreateLayout("Main (1)");
            // Main and Main (1) are taken. Main gets (2). MAIN (7) loses its suffix, matches
            // ignoring case and becomes MAIN (2) with its own casing. Other is free, so its suffix
            // is simply dropped.
            Assert.Equal(expected, c.GetNewLayoutName(name));
        }

        [Fact]
        public void ClearLayoutDeletesEveryWindow()
        {
            Appliance a;
            var c = Wall.Open(out a);
            Wall.Add(c, () => c.AddWindow());
            Wall.Add(c, () => c.AddWindow());
            // ClearLayout empties both the controller's window list and the Main layout stored on
            // the appliance.
            c.ClearLayout();
            Assert.Equal(0, c.WindowsCount);
            Appliance.Layout layout;
            int count;
            a.GetLayout("Main", out layout);
            layout.GetNumberOfWindows(out count);
            Assert.Equal(0, count);
        }
    }
}
