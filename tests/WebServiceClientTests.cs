/*
 * Tests for NetAPIWebServiceClient against a local command web service started on a free port with
 * a fixed user name and password. Each test disposes the service through using. Commands come back
 * as their result, an image preview request decodes to a bitmap of the requested size, and a wrong
 * password gives an empty result and no image.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using NetAPIClientForServiceStack;
using NetAPIClientForServiceStack.Stubs;
using Xunit;

namespace Tests
{
    public class WebServiceClientTests
    {
        private const string User = "admin";
        private const string Secret = "s3cret";

        private static CommandWebServiceStandIn StartService()
        {
            var service = new CommandWebServiceStandIn(CommandWebServiceStandIn.FreePort(), User, Secret);
            service.Start();
            return service;
        }

        /// <summary>
        /// The password is a parameter so that a test can pass a wrong one.
        /// </summary>
        private static NetAPIWebServiceClient Client(CommandWebServiceStandIn service, string password) =>
            new NetAPIWebServiceClient(service.BaseUri) { UserName = User, Password = password };

        [Fact]
        public async Task GetCmdResponse_ReturnsTheResultOfTheCommand()
        {
            using (var service = StartService())
            {
                const string command = "config set path/to/item some value";
                // The local service echoes the command text back, so equality with the sent text
                // shows the full round trip.
                Assert.Equal(command, await Client(service, Secret).GetCmdResponse(command));
            }
        }

        [Fact]
        public async Task GetImageCmdResponse_ReturnsAnImageOfTheRequestedSize()
        {
            using (var service = StartService())
            {
                var preview = new NetAPIWebServiceClient.NetAPIImagePreview("Camera1", 64, 48, continuous: true);
                var result = await Client(service, Secret).GetImageCmdResponse(preview);

                Assert.Equal("Success", result.Item1);
                // Item2 holds the encoded image bytes, which are decoded with System.Drawing to
                // check the size.
                using (var image = Image.FromStream(new MemoryStream(result.Item2)))
                {
                    Assert.Equal(64, image.Width);
                    Assert.Equal(48, image.Height);
                }
            }
        }

        [Fact]
        public async Task WrongPassword_GivesEmptyResultAndNoImage()
        {
            using (var service = StartService())
            {
                var client = Client(service, "wrong");

                // The 401 surfaces as the exception message, which is not JSON, so the result is empty.
                Assert.Equal(string.Empty, await client.GetCmdResponse("log level get"));

                var image = await client.GetImageCmdResponse(new NetAPIWebServiceClient.NetAPIImagePreview("Camera1", 8, 8));
                // The failed image request reports something other than "Success" and carries no
                // bytes.
                Assert.NotEqual("Success", image.Item1);
                Assert.Null(image.Item2);
            }
        }
    }
}
