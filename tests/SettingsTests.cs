/*
 * Checks the straw-weight settings page: which panel items it shows, that its calibrators follow
 * the grain gauge type, and how factory reset behaves on cancel, success and failure. Each test
 * builds a Rig and a settings provider through Settings, runs the reset command off-thread through
 * Execute, and checks the notifications in NotificationLog and the commands the rig records in
 * Sent.
 */
using System.IO;
using System.Linq;
using System.Threading;
using ELBELIA.Alta;
using ELBELIA.Alta.ViewModels.Setup;
using ELBELIA.Alta.Views;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Calibration;
using ELBELIA.Plugins;
using Mvvm.Overlay.Notification;
using StrawWeightPlugin;
using Xunit;

namespace StrawWeight.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SettingsPageHoldsCalibrationFirmwareAndResetAndTheCalibratorsFollowTheType()
        {
            var rig = new Rig(attach: false);
            var items = Settings(rig).PanelItems;
            Assert.Equal(new[] { typeof(CalibrationSetupGroup), typeof(FirmwareListItem), typeof(FactoryResetPanelItem) }, items.Select(i => i.GetType()));
            var calibration = ((CalibrationSetupGroup)items[0]).CalibratorProvider;
            // The same provider is read again after the type change, so its calibrator list must
            // follow the current setting rather than being fixed when it is built.
            Assert.Empty(calibration.Calibrators);
            rig.Device.VcgCommands.SystemSettings.GrainGageType.SetValue(GrainGageType.StrawWeigher);
            Assert.IsType<GatewaySlopeAndMotionCalibrator>(Assert.Single(calibration.Calibrators));
        }

        [Fact]
        public void FactoryResetAsksFirstThenResetsWaitsForTheNodeAndDisablesItWhenNotOperational()
        {
            var rig = new Rig();
            var reset = (FactoryResetPanelItem)Settings(rig).PanelItems[2];
            Assert.True(reset.IsVisible);
            // Choosing Cancel must still show the warning but never start the reset, so no
            // progress notification appears.
            NotificationLog.ChosenAction = "Cancel";
            Execute(reset);
            Assert.Contains(NotificationLog.Shown, s => s.StartsWith("User Warning: Factory Reset: "));
            Assert.DoesNotContain(NotificationLog.Shown, s => s.StartsWith("Progress"));

            var heartbeat = rig.Device.VcgCommands.Heartbeat;
            NodeState? savedIn = null;
            // Records the node state at the moment settings are saved, so the test can prove the
            // save happened only after the node reported PreOperational.
            rig.Device.SettingsSaved += (sender, e) => savedIn = heartbeat.NodeState;
            // Plays the node: it waits until ResetSettings is sent, pauses, then reports
            // PreOperational, which the reset must wait for.
            Rig.Start(() =>
            {
                Rig.Until(() => rig.Sent.Contains("ResetSettings"));
                Thread.Sleep(100);
                heartbeat.ReportNodeState(NodeState.PreOperational);
            });
            NotificationLog.ChosenAction = "Factory Reset";
            Execute(reset);
            Rig.Until(() => !rig.Device.IsEnabled);
            Assert.Equal(NodeState.PreOperational, savedIn);
            // After the reset, the settings are read back from the node.
            Assert.Contains("Read EvacuationDelay", rig.Sent.SkipWhile(s => s != "ResetSettings"));
            Assert.False(reset.IsVisible);
        }

        [Fact]
        public void FactoryResetShowsItsFailureAndKeepsAnOperationalNodeEnabled()
        {
            var rig = new Rig(attach: false);
            rig.Device.Enable();
            rig.Device.VcgCommands.Heartbeat.ReportNodeState(NodeState.Operational);
            // A file at the settings root makes the save fail.
            File.WriteAllText(rig.Root, "the settings root is a file, so the settings can't be saved");
            NotificationLog.ChosenAction = "Factory Reset";
            Execute((FactoryResetPanelItem)Settings(rig).PanelItems[2]);
            Rig.Until(() => NotificationLog.Shown.Any(s => s.StartsWith("User Error: Factory Reset Failed")));
            // The pause gives a late disable time to happen before the test checks that the device
            // stays enabled and heartbeat timeouts are no longer suppressed.
            Thread.Sleep(200);
            Assert.True(rig.Device.IsEnabled);
            Assert.False(rig.Device.VcgCommands.Heartbeat.SuppressHeartbeatTimeout);
        }

        /// <summary>
        /// The only service registered is a view factory, and both the configuration root and the
        /// plugin root point at the rig's root.
        /// </summary>
        private static StrawWeightSettingsProvider Settings(Rig rig)
        {
            var services = new ApplicationServiceProvider();
            services.Register<IViewFactory>(new ViewFactory());
            return new StrawWeightSettingsProvider(rig.Device, new PluginConfiguration { ApplicationServiceProvider = services, ConfigurationRoot = rig.Root, PluginRoot = rig.Root });
        }

        /// <summary>Runs the command from a thread with no synchronization context, as the reset awaits its work.</summary>
        private static void Execute(FactoryResetPanelItem reset) => Rig.Start(() => reset.FactoryResetCommand.Execute(null)).Wait();
    }
}
