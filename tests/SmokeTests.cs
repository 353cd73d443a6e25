using System.Drawing;
using NetworkAPI;
using Xunit;

namespace Tests
{
    public class SmokeTests
    {
        [Fact]
        public void InitThenAddWindow()
        {
            Appliance appliance;
            var controller = Controller.Start(out appliance);
            Controller.OpenNewLayout(controller, "Main");
            Controller.WaitFor(h => controller.WindowAdded += h, h => controller.WindowAdded -= h, () => controller.AddWindow("Input 1", new Rectangle(0, 0, 960, 540), false, false));
            Assert.Equal(1, controller.WindowsCount);
            Assert.Equal("Input 1", controller.GetWindowSource(0));
        }
    }
}
