/*
 * Tests source handling through the controller and its appliance: create, rename, toggle and
 * delete, passphrase skipping, the extended type stored as client data, and audio support. Other
 * tests cover streaming on the active layout, picking the next unused source, spotting
 * browser-profile commands directly or through a tour, and carrying renames and deletes into
 * tours. Most checks read the controller's cached settings and the appliance's settings side by
 * side.
 */
using System.Collections.Generic;
using NetworkAPI;
using Xunit;
using static NetworkAPI.ApplianceControllerInstance;
using Settings = NetworkAPI.Appliance.SourceSettings;
using State = NetworkAPI.Appliance.SourceSettings.StreamState;
using Type = NetworkAPI.Appliance.SourceSettings.SourceType;

namespace Tests
{
    public class SourceTests
    {
        /// <summary>The names under which a host keeps its data on the device.</summary>
        class Host : ApplianceControllerInstance
        {
            /// <summary>
            /// Republishes the inherited ClientName and SourceExtendedTypeLabel under public names,
            /// so the test can write client data under the same keys the controller uses.
            /// </summary>
            public const string Client = ClientName, ExtendedTypeLabel = SourceExtendedTypeLabel;
        }

        /// <summary>
        /// Reads the controller's settings, applies the edit, then writes them back with
        /// SetSourceSettings, so the appliance receives the change too.
        /// </summary>
        static void Change(ApplianceControllerInstance controller, string source, System.Action<Settings> change)
        {
            Settings settings;
            controller.GetSourceSettings(source, out settings);
            change(settings);
            controller.SetSourceSettings(source, settings);
        }

        [Fact]
        public void SourceIsCreatedRenamedToggledAndDeleted()
        {
            Appliance appliance;
            var controller = Controller.Start(out appliance);
            // A new HTML source gets 1920 by 1080 in both the cached settings and the device
            // settings.
            controller.CreateSource("Clip", Type.HTML);
            Settings cached, device;
            controller.GetSourceSettings("Clip", out cached);
            appliance.GetSettings("Clip", out device);
            Assert.Equal(1920, cached.Width);
            Assert.Equal(1080, device.Height);

            controller.RenameSource("Clip", "Show");
            // The toggle works on the new name and starts the renamed source playing on the
            // device.
            controller.ToggleSourcePlayPause("Show");
            appliance.GetSettings("Show", out device);
            Assert.Equal(State.Playing, device.State);
            Assert.DoesNotContain("Clip", controller.Sources);

            controller.DeleteSource("Show");
            Assert.DoesNotContain("Show", controller.Sources);
            // After deletion, the appliance itself reports NotFound for the name.
            Assert.Equal(Appliance.CommandStatus.NotFound, appliance.GetSettings("Show", out device));
        }

        /// <summary>
        /// Stopped and Paused both go to Playing, and Playing goes to Paused.
        /// </summary>
        [Theory]
        [InlineData(State.Stopped, State.Playing)]
        [InlineData(State.Playing, State.Paused)]
        [InlineData(State.Paused, State.Playing)]
        public void ToggleSwitchesBetweenPlayingAndPaused(State from, State to)
        {
            Appliance appliance;
            var controller = Controller.Start(out appliance);
            Change(controller, "Camera", s => s.State = from);
            controller.ToggleSourcePlayPause("Camera");
            Settings cached, device;
            controller.GetSourceSettings("Camera", out cached);
            appliance.GetSettings("Camera", out device);
            Assert.Equal(to, cached.State);
            Assert.Equal(to, device.State);
        }

        [Fact]
        public void SkippingThePassphraseKeepsTheOneSet()
        {
            Appliance appliance;
            var controller = Controller.Start(out appliance);
            Change(controller, "Camera", s => s.Passphrase = "old");
            // The third argument skips the passphrase: new is dropped and old stays in both cache
            // and device, while other fields such as the capture rate of 50 are still written.
            var changed = new Settings { Type = Type.IPSource, Active = true, CaptureRate = 50, Passphrase = "new" };
            Assert.Equal(Appliance.CommandStatus.OK, controller.SetSourceSettings("Camera", changed, true));

            Settings cached, device;
            controller.GetSourceSettings("Camera", out cached);
            appliance.GetSettings("Camera", out device);
            Assert.Equal(new[] { "old", "old" }, new[] { cached.Passphrase, device.Passphrase });
            Assert.Equal(50, device.CaptureRate);
        }

        /// <summary>
        /// Only an Application source with the stored value ThirdPartyApp reports ThirdPartyApp.
        /// The value Other, or an HTML source, gives Undefined.
        /// </summary>
        [Theory]
        [InlineData(Type.Application, "ThirdPartyApp", ExtendedType.ThirdPartyApp)]
        [InlineData(Type.Application, "Other", ExtendedType.Undefined)]
        [InlineData(Type.HTML, "ThirdPartyApp", ExtendedType.Undefined)]
        public void ExtendedTypeIsReadFromApplicationSourcesOnly(Type type, string stored, ExtendedType expected)
        {
            Appliance appliance;
            var controller = Controller.Start(out appliance);
            controller.CreateSource("App", type);
            Appliance.Source source;
            appliance.GetSource("App", out source);
            // The value is written straight on the appliance's source, and the controller takes no
            // part in the write.
            source.SetClientData(Host.Client, Host.ExtendedTypeLabel, stored);
            Assert.Equal(expected, controller.GetSourceExtendedType("App"));
        }

        [Theory]
        [InlineData("Input 1", true)]
        [InlineData("Camera", true)]
        [InlineData("Page", false)]
        [InlineData("Missing", false)]
        public void OnlyInputAndIPSourcesCarryAudio(string source, bool audio)
        {
            // Input 1 and Camera report audio support, while Page and an unknown name do not.
            Appliance appliance;
            Assert.Equal(audio, Controller.Start(out appliance).IsSourceAudioSupported(source));
        }

        [Fact]
        public void StreamingMeansShownOnTheActiveLayout()
        {
            Appliance appliance;
            var controller = Controller.Start(out appliance);
            Controller.OpenNewLayout(controller, "Main");
            // Being shown in the open layout is not enough. IsSourceStreaming turns true once that
            // layout becomes active, and then only for the source that is shown.
            Steps.Show(controller, "Input 1");
            Assert.False(controller.IsSourceStreaming("Input 1"));

            Controller.WaitFor(h => controller.ActiveLayoutChanged += h, h => controller.ActiveLayoutChanged -= h, () => controller.ActiveLayoutName = "Main");
            Assert.True(controller.IsSourceStreaming("Input 1"));
            Assert.False(controller.IsSourceStreaming("Input 2"));
        }

        [Fact]
        public void NextUnusedSourceIsTheLeastShownAndNeverABrowserInUse()
        {
            Appliance appliance;
            var controller = Controller.Start(out appliance);
            Controller.OpenNewLayout(controller, "Main");
            // Input 1 is picked first, and Input 2 once Input 1 is shown. With the other sources
            // made inactive, the unshown App wins. After Input 1 has been shown twice and App
            // once, Input 1 still wins, because App's browser profile is in use.
            Assert.Equal("Input 1", controller.GetNextUnusedSource());
            Steps.Show(controller, "Input 1");
            Assert.Equal("Input 2", controller.GetNextUnusedSource());

            foreach (var source in new[] { "Input 2", "Camera", "Page" })
                Change(controller, source, s => s.Active = false);
            controller.CreateSource("App", Type.Application);
            Change(controller, "App", s => s.Command = "run edgeusrusr1");
            Assert.Equal("App", controller.GetNextUnusedSource());
            Steps.Show(controller, "Input 1");
            Steps.Show(controller, "App");
            Assert.Equal("Input 1", controller.GetNextUnusedSource());
        }

        /// <summary>
        /// The command must hold edgeusrusr followed by digits, in any case, ending there. Trailing
        /// letters or missing digits do not count.
        /// </summary>
        [Theory]
        [InlineData("run edgeusrusr1", true)]
        [InlineData("run EDGEUSRUSR12 --kiosk", true)]
        [InlineData("run edgeusrusr1x", false)]
        [InlineData("run edgeusrusr", false)]
        public void BrowserProfileInUseIsFoundDirectlyOrThroughATour(string command, bool browser)
        {
            Appliance appliance;
            var controller = Controller.Start(out appliance);
            Controller.OpenNewLayout(controller, "Main");
            controller.CreateSource("App", Type.Application);
            Change(controller, "App", s => s.Command = command);
            Steps.Show(controller, "App");
            Assert.Equal(browser, controller.IsChromeOrEdgeSourceUsed("App"));
            // Listing window 0 in the second argument makes the result false even for a browser
            // command.
            Assert.False(controller.IsChromeOrEdgeSourceUsed("App", new List<int> { 0 }));

            // Once window 0 shows a tour holding App, App still counts as in use through the tour,
            // and the tour itself counts as well.
            controller.UpdateVirtualSource(Steps.Tour("Tour", 10, "Page", "App"));
            controller.SetSource(0, "Tour");
            Assert.Equal(browser, controller.IsChromeOrEdgeSourceUsed("App"));
            Assert.Equal(browser, controller.IsChromeOrEdgeSourceUsed("Tour"));
        }

        [Fact]
        public void RenamedOrDeletedSourceIsChangedInTheToursHoldingIt()
        {
            Appliance appliance;
            var controller = Controller.Start(out appliance);
            Controller.OpenNewLayout(controller, "Main");
            controller.UpdateVirtualSource(Steps.Tour("Tour", 10, "Page", "Camera", "Input 2", "Camera"));
            Steps.Show(controller, "Input 1");
            controller.SetSource(0, "Tour");

            // Renaming Camera replaces both of its places in the tour shown in window 0. Deleting
            // Input 2 removes it there and from the saved tour, which a reopened controller reads
            // back.
            controller.RenameSource("Camera", "Door");
            Assert.Equal(Steps.Listing(10, "Page", "Door", "Input 2", "Door"), Steps.WindowItems(appliance, 0));
            controller.DeleteSource("Input 2");
            Assert.Equal(Steps.Listing(10, "Page", "Door", "Door"), Steps.WindowItems(appliance, 0));
            VirtualSource saved;
            Steps.Reopen(appliance).GetVirtualSource("Tour", out saved);
            Assert.Equal(new[] { "Page", "Door", "Door" }, saved.Sources);
        }
    }
}
