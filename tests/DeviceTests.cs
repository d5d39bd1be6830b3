/*
 * Covers how a straw weight device attaches to its parent gauge, enables, follows the parent's
 * collection and disables, using the same recording rig as the cycle tests. On attach, the device
 * is expected to share the parent's command processor, refresh its settings from the controller
 * and save them to StrawWeightSettings.xml under the rig root. Outdated firmware and twin gauges
 * are expected to be refused. The before callback configures the device ahead of attach, so prompt
 * answers, skipped refreshes and firmware versions are all set there.
 */
using System;
using System.IO;
using System.Linq;
using ELBELIA.Devices;
using ELBELIA.Devices.VCG;
using Mvvm.Overlay.Notification;
using Xunit;

namespace StrawWeight.Tests
{
    public class DeviceTests
    {
        [Fact]
        public void AttachedDeviceEnablesThroughTheParentAndFollowsItsCollectionUntilDetached()
        {
            // The 50 set before attach is expected to read 100 afterwards, once the Read
            // EvacuationDelay refresh has run during attach.
            var rig = new Rig(before: d => d.VcgCommands.WeightSensor.EvacuationDelay.SetValue(50));
            Assert.Same(rig.Parent.CommandProcessor, rig.Device.CommandProcessor);
            Assert.True(rig.Device.IsEnabled);
            Assert.Contains("Read EvacuationDelay", rig.Sent);
            Assert.Equal(100, rig.Device.VcgCommands.WeightSensor.EvacuationDelay.Value);
            Assert.True(File.Exists(Path.Combine(rig.Root, "StrawWeightSettings.xml")));

            rig.Collect();
            Assert.True(rig.Device.CollectionEnabled);
            // The device is detached while collection is stopped, so the parent's next
            // StartCollection must no longer turn on the device's collection.
            rig.Parent.StopCollection();
            rig.Device.DetachFromCollector(rig.Parent);
            rig.Parent.StartCollection();
            Assert.False(rig.Device.CollectionEnabled);
        }

        [Fact]
        public void AttachSkipsTheRefreshOnRequestAndEnablesNothingUnderAnEmulatedParent()
        {
            var skipped = new Rig(before: d => d.SkipSettingsRefresh = true);
            Assert.DoesNotContain("Read EvacuationDelay", skipped.Sent);

            // An emulated parent passes EnableEmulator on to the device, no command is sent, and
            // collection stays off.
            var emulated = new Rig(attach: false);
            emulated.Parent.EnableEmulator = true;
            emulated.Device.AttachToCollector(emulated.Parent);
            Assert.True(emulated.Device.EnableEmulator);
            Assert.Empty(emulated.Sent);
            emulated.Collect();
            Assert.False(emulated.Device.CollectionEnabled);
        }

        [Fact]
        public void OutdatedFirmwareFailsEnablingAndTheProcessorIsKeptThroughDisable()
        {
            // The DSP module reports version 6.9 before enabling; attaching must then throw
            // DeviceEnableException. Disable(true) afterwards still keeps the parent's processor.
            var rig = new Rig(attach: false, before: d => d.DspModule.FirmwareInfo.ReportVersion(new Version(6, 9)));
            rig.Device.Enable();
            Assert.Throws<DeviceEnableException>(() => rig.Device.AttachToCollector(rig.Parent));
            rig.Device.Disable(true);
            Assert.Same(rig.Parent.CommandProcessor, rig.Device.CommandProcessor);
        }

        [Fact]
        public void TwinParentIsRefusedAndTheDeviceDisabledShortlyAfter()
        {
            // The device is enabled before attach, and the gauge type is set to Twin before
            // attaching by hand. The refusal notification appears at once, while disabling happens
            // a little later, hence Until.
            var rig = new Rig(before: d => Assert.True(d.Enable()), attach: false);
            rig.Parent.VcgCommands.SystemSettings.GrainGageType.SetValue(GrainGageType.Twin);
            rig.Device.AttachToCollector(rig.Parent);
            Assert.Contains(NotificationLog.Shown, s => s.Contains("Invalid GrainGage Type: Straw Weight not compatible with a Twin"));
            Rig.Until(() => !rig.Device.IsEnabled);
        }

        [Fact]
        public void ModuleOfAnotherTypeIsSwitchedOnYesAndKeptOnNo()
        {
            // ChosenAction answers the module type prompt. Yes stores StrawWeigher as the gauge
            // type and skips the settings refresh; No refreshes and stores nothing.
            var yes = new Rig(before: d => NotificationLog.ChosenAction = "Yes");
            Rig.Until(() => yes.Sent.Contains("Store GrainGageType StrawWeigher"));
            Assert.DoesNotContain("Read EvacuationDelay", yes.Sent);

            var no = new Rig(before: d => NotificationLog.ChosenAction = "No");
            Assert.Contains("Read EvacuationDelay", no.Sent);
            Assert.DoesNotContain(no.Sent, s => s.StartsWith("Store"));
        }

        [Fact]
        public void CollectionEntersHarvestInTheDevicesModeAndExitsWithThePlotNumberReset()
        {
            var rig = new Rig();
            rig.Collect();
            // Manual mode enters harvest as GatewayCollectionManual and automatic mode as
            // WeigherFlow.
            Assert.Contains("EnterHarvest GatewayCollectionManual", rig.Sent);
            rig.Device.HandleEnterPress();
            Rig.Until(() => rig.Device.CurrentPlot == 1);
            rig.Parent.StopCollection();
            Assert.Contains("ExitHarvestMode", rig.Sent);
            // Stopping collection resets the plot number to 0; the plot complete report afterwards
            // lets the cycle that is already running finish.
            Assert.Equal(0, rig.Device.CurrentPlot);
            rig.Device.VcgCommands.H2StateInfo.ReportPlotComplete();

            WarningEventArgs warning = null;
            rig.Device.WarningOccurred += (sender, e) => warning = e;
            rig.Device.CollectionMode = CollectionMode.Automatic;
            rig.Parent.StartCollection();
            Assert.Contains("EnterHarvest WeigherFlow", rig.Sent);
            // Automatic mode raises a warning that real-time streaming is disabled.
            Assert.Contains("Real time streaming is disabled", warning.Message);
        }

        [Fact]
        public void CollectionNeedsAnOperationalNodeAndASentCommand()
        {
            var rig = new Rig();
            // Without an operational node, StartCollection throws and no EnterHarvest command is
            // sent. With an operational node but a disabled processor, the failure is a
            // DeviceCommandException instead.
            Assert.Throws<InvalidOperationException>(() => rig.Parent.StartCollection());
            Assert.DoesNotContain(rig.Sent, s => s.StartsWith("EnterHarvest"));

            rig.Device.VcgCommands.Heartbeat.ReportNodeState(NodeState.Operational);
            rig.Parent.CommandProcessor.Disable();
            Assert.Throws<DeviceCommandException>(() => rig.Parent.StartCollection());
        }

        [Fact]
        public void DisableExitsHarvestResetsCommandsAndLeavesTheParentsProcessor()
        {
            var rig = new Rig();
            rig.Collect();
            Assert.True(rig.Device.VcgCommands.H2StateInfo.IsActive);
            rig.Device.Disable(true);
            // ExitHarvestMode has to be the last command sent. The parent's processor stays
            // enabled and undisposed, because the device only shares it, and every registered
            // command is made inactive.
            Assert.Equal("ExitHarvestMode", rig.Sent.Last());
            Assert.True(rig.Parent.CommandProcessor.IsEnabled);
            Assert.False(rig.Parent.CommandProcessor.IsDisposed);
            Assert.All(rig.Device.CommandRegistry, command => Assert.False(command.IsActive));
        }

        [Fact]
        public void StartDelayKeepsToItsRangeAndIsSavedAndLoadedAgain()
        {
            var rig = new Rig(attach: false);
            // 25000 is rejected, SetValue returns false, and the value stays at its default of 0.
            // 3000 is accepted, saved, and read back by a new device built on the same root.
            Assert.False(rig.Device.CycleStartDelay.SetValue(25000));
            Assert.Equal(0, rig.Device.CycleStartDelay.Value);
            rig.Device.CycleStartDelay.SetValue(3000);
            rig.Device.SaveSettings();
            Assert.True(File.Exists(Path.Combine(rig.Root, "StrawWeightSettings.xml")));
            Assert.Equal(3000, new StrawWeightDevice(rig.Root, rig.Root).CycleStartDelay.Value);

            // Pins the display names and the open and close verbs for absolute actuator numbers 3,
            // 1 and 2.
            var actuators = rig.Device.VcgCommands.ActuatorCommands.Commands;
            Assert.Equal(
                new[] { "Hopper Close Open", "Air On Off", "Belt Off On" },
                new[] { 3, 1, 2 }.Select(n => actuators.First(a => a.AbsoluteActuatorNumber == n)).Select(a => $"{a.DisplayName} {a.OpenVerb} {a.CloseVerb}"));
        }
    }
}
