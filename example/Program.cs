// Shows a host program's part: it hands the controller an appliance (here the in-memory
// stand-in), opens a layout, adds two windows, then sends commands to the command web service
// (here its loopback stand-in) through the web client.
using System;
using System.Drawing;
using System.Threading;
using NetAPIClientForServiceStack;
using NetAPIClientForServiceStack.Stubs;
using NetworkAPI;

namespace Example
{
    public static class Program
    {
        private const string Password = "secret";
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        public static int Main()
        {
            var appliance = new Appliance("localhost", Password);
            var controller = new ApplianceControllerInstance();
            var layoutChanged = new ManualResetEventSlim();
            var windowAdded = new ManualResetEventSlim();
            // These handlers only set events, and the waits below block the main thread until the
            // controller raises them.
            controller.LayoutChanged += (s, e) => layoutChanged.Set();
            controller.WindowAdded += (s, e) => windowAdded.Set();
            controller.MarqueeFontSizeRequired += (s, e) => { };
            controller.DistributedWallDoesNotExist += (s, e) => Console.WriteLine("No distributed wall.");
            // Answers any password request with the same password given to Init.
            controller.PasswordRequested += (s, e) => e.Password = Password;

            // Any result but Success ends the program with exit code 1 before a layout is touched.
            var init = controller.Init(appliance, Password, false);
            Console.WriteLine("Init: " + init);
            if (init != ApplianceControllerInstance.InitError.Success)
            {
                return 1;
            }

            controller.CreateLayout("Main");
            // Reset after CreateLayout, so only a change raised after this point counts; a signal
            // left from earlier would let Wait return at once.
            layoutChanged.Reset();
            controller.LayoutName = "Main";
            if (!layoutChanged.Wait(Timeout))
            {
                Console.WriteLine("The layout did not load.");
                return 1;
            }

            // The second rectangle starts at X 1940, one 1920-wide output plus a 20-pixel gap to
            // the right of the first, matching the appliance's default wall geometry.
            foreach (var window in new[] { Tuple.Create("Input 1", new Rectangle(0, 0, 960, 540)), Tuple.Create("Camera", new Rectangle(1940, 0, 960, 540)) })
            {
                // Each window gets its own Reset and Wait, so a missing WindowAdded is reported
                // for the window that caused it.
                windowAdded.Reset();
                controller.AddWindow(window.Item1, window.Item2, false, false);
                if (!windowAdded.Wait(Timeout))
                {
                    Console.WriteLine("No window was added for " + window.Item1 + ".");
                    return 1;
                }
            }

            Console.WriteLine("Layout " + controller.LayoutName + ":");
            for (int i = 0; i < controller.WindowsCount; i++)
            {
                Console.WriteLine("  window " + i + ": " + controller.GetWindowSource(i) + " at " + controller.GetWindowPosition(i));
            }

            // The service is disposed at the end of this block, and this also happens on the
            // return inside it.
            using (var service = new CommandWebServiceStandIn(CommandWebServiceStandIn.FreePort(), "admin", "admin-password"))
            {
                service.Start();
                var client = new NetAPIWebServiceClient(service.BaseUri) { UserName = "admin", Password = "admin-password" };
                // GetAwaiter().GetResult() blocks Main until the call finishes and rethrows any
                // failure as is, not wrapped in an AggregateException.
                Console.WriteLine("Command response: " + client.GetCmdResponse("log level get").GetAwaiter().GetResult());
                var image = client.GetImageCmdResponse(new NetAPIWebServiceClient.NetAPIImagePreview("Input 1", 320, 180)).GetAwaiter().GetResult();
                Console.WriteLine("Image preview: " + image.Item1 + ", " + (image.Item2 == null ? 0 : image.Item2.Length) + " bytes");
                // The exit code is 0 only when the preview reports Success.
                return image.Item1 == "Success" ? 0 : 1;
            }
        }
    }
}
