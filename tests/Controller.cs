using System;
using System.Threading;
using NetworkAPI;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A controller joined to a started appliance stand-in, as a host program joins them.
    /// </summary>
    public static class Controller
    {
        public const string Password = "secret";

        public static ApplianceControllerInstance Start(out Appliance appliance)
        {
            appliance = new Appliance("localhost", Password);
            var controller = new ApplianceControllerInstance();
            controller.DistributedWallDoesNotExist += (s, e) => { };
            controller.MarqueeFontSizeRequired += (s, e) => { };
            controller.LayoutChanged += (s, e) => { };
            Assert.Equal(ApplianceControllerInstance.InitError.Success, controller.Init(appliance, Password, false));
            return controller;
        }

        /// <summary>
        /// Runs the action and waits, up to ten seconds, for the event it raises on a pool thread.
        /// </summary>
        public static void WaitFor(Action<EventHandler> attach, Action<EventHandler> detach, Action action)
        {
            using (var raised = new ManualResetEventSlim())
            {
                EventHandler handler = (s, e) => raised.Set();
                attach(handler);
                try
                {
                    action();
                    Assert.True(raised.Wait(TimeSpan.FromSeconds(10)), "the event was not raised");
                }
                finally
                {
                    detach(handler);
                }
            }
        }

        /// <summary>
        /// Creates a layout and opens it for editing, waiting until its windows are loaded.
        /// </summary>
        public static void OpenNewLayout(ApplianceControllerInstance controller, string name)
        {
            controller.CreateLayout(name);
            WaitFor(h => controller.LayoutChanged += h, h => controller.LayoutChanged -= h, () => controller.LayoutName = name);
        }
    }
}
