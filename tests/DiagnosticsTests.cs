/*
 * Checks the diagnostics pages built for the straw weight device and its parent gauge: which
 * category and group views GenericDiagnosticsProvider offers, what its Tare and Glean buttons do,
 * and how the actuator and debug streaming view models react. Each Provider call builds a new
 * provider whose services hold the one shared settings object, so switching developer mode inside
 * a test changes what later providers offer. Buttons run asynchronously, so Click starts the
 * command off the test thread and waits for it to finish before state is checked.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text;
using ELBELIA.Alta;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Alta.Views;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.InputOutputs.Feeders;
using ELBELIA.Plugins;
using Mvvm.Overlay.Notification;
using StrawWeightPlugin;
using StrawWeightPlugin.ViewModels;
using Xunit;

namespace StrawWeight.Tests
{
    public class DiagnosticsTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so settings changed here do not carry
        /// over between tests.
        /// </summary>
        private readonly ApplicationSettingsProvider _settings = new ApplicationSettingsProvider();

        [Fact]
        public void CategoryViewsStartWithTheConnectedActuatorsAndAddDebugStreamingOnlyForADeveloperOnAStreamingGauge()
        {
            var rig = new Rig();
            // Marking the actuator at index 5 as disconnected removes it from the actuator view,
            // leaving the five names checked below.
            rig.Device.VcgCommands.ActuatorCommands.Commands[5].InvalidateConnected(false);
            _settings.SetValue(ReservedApplicationSettings.DeveloperModeEnabled, true);
            var actuatorView = Assert.IsType<ActuatorDiagnosticsViewProvider>(Assert.Single(Provider(rig.Device).CustomCategoryViews));
            // Reads the private _actuators field by reflection, so renaming that field breaks this
            // test.
            var actuators = (IEnumerable<IActuator>)typeof(ActuatorDiagnosticsViewProvider).GetField("_actuators", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(actuatorView);
            Assert.Equal(new[] { "Air", "Belt", "Hopper", "Relay 2", "Relay 3" }, actuators.Select(a => ((ELBELIA.Devices.VCG.Commands.ActuatorCommands)a).DisplayName));

            // The gauge gets the debug streaming view as a second category only while debug
            // streaming is enabled and developer mode is on; turning developer mode off removes
            // that view again.
            Assert.Single(Provider(rig.Parent).CustomCategoryViews);
            rig.Parent.Commands.Get<DiagnosticKernelCommand>().DebugStreamingEnable.SetValue(true);
            Assert.IsType<DebugStreamingDiagnosticViewProvider>(Provider(rig.Parent).CustomCategoryViews[1]);
            _settings.SetValue(ReservedApplicationSettings.DeveloperModeEnabled, false);
            Assert.Single(Provider(rig.Parent).CustomCategoryViews);
        }

        [Fact]
        public void GroupViewsExistOnlyForCategoriesWithActuators()
        {
            var provider = Provider(new Rig().Device);
            // A group view is built only for the Actuators category; Scale gets no entry at all.
            provider.Diagnostics.Add(new DiagnosticCategory("Actuators"));
            provider.Diagnostics.Add(new DiagnosticCategory("Scale"));
            Assert.IsType<ActuatorDiagnosticsViewProvider>(Assert.Single(provider.CustomGroupViews["Actuators"]));
            Assert.False(provider.CustomGroupViews.ContainsKey("Scale"));
        }

        [Fact]
        public void TareButtonTaresWithDiagnosticsOffOutsideGleanAndShowsItsError()
        {
            var rig = new Rig(before: d => Rig.WriteScripts(d, "Tare.py"));
            rig.Device.EnableDiagnostics();
            var states = new List<string>();
            // Records whether diagnostics were on at the moment Tared fired. The device tares with
            // diagnostics switched off and turns them back on afterwards, while the gauge tares
            // with diagnostics still on.
            rig.Device.Tared += (sender, e) => states.Add($"diagnostics {rig.Device.IsDiagnosticsEnabled}");
            var tare = Provider(rig.Device).DiagnosticsButtons[0];
            Click(tare);
            Assert.Equal("diagnostics False", Assert.Single(states));
            Assert.True(rig.Device.IsDiagnosticsEnabled);
            rig.Device.EnterGlean();
            // The Tare button cannot run while glean is active.
            Assert.False(tare.Command.CanExecute(null));
            rig.Device.ExitGlean();

            rig.Parent.EnableDiagnostics();
            rig.Parent.Tared += (sender, e) => states.Add($"gauge diagnostics {rig.Parent.IsDiagnosticsEnabled}");
            Click(Provider(rig.Parent).DiagnosticsButtons[0]);
            Assert.Equal("gauge diagnostics True", states.Last());

            System.IO.File.Delete(System.IO.Path.Combine(rig.Device.ScriptsPath, "Tare.py"));
            Click(tare);
            // A failing tare script is shown to the user as a Tare Error notification and is not
            // thrown back out of the click.
            Assert.Contains(NotificationLog.Shown, s => s.StartsWith("User Error: Tare Error"));
        }

        [Fact]
        public void GleanButtonTogglesGleanFollowsItAndIsUnhookedByDestroyViews()
        {
            var rig = new Rig();
            var provider = Provider(rig.Device);
            var glean = provider.DiagnosticsButtons[1];
            Click(glean);
            Assert.True(rig.Device.IsGleanModeActive);
            // The button's label follows the device's glean state even when glean is changed
            // without the button.
            Assert.Equal("Exit Glean", glean.DisplayName);
            rig.Device.ExitGlean();
            Assert.Equal("Enter Glean", glean.DisplayName);

            // DestroyViews unhooks the old button, so it stops following glean, and the provider
            // builds a new button.
            provider.DestroyViews();
            Assert.NotSame(glean, provider.DiagnosticsButtons[1]);
            rig.Device.EnterGlean();
            Assert.Equal("Enter Glean", glean.DisplayName);
        }

        [Fact]
        public void ActuatorCommandsLeaveStoppersOutAndAreRefusedWhileCyclingOrPending()
        {
            var rig = new Rig(attach: false);
            var actuators = rig.Device.VcgCommands.ActuatorCommands.Commands;
            // An actuator marked as a stopper is left out of the view model's list.
            actuators[0].ActuatorType = ActuatorType.LvActStopper;
            var viewModel = new ActuatorControlsViewModel(rig.Parent, actuators, new ApplicationServiceProvider());
            Assert.Equal(actuators.Skip(1), viewModel.Actuators.Select(a => a.Actuator));

            // A null parameter is refused. A valid actuator is refused while a cycle is running
            // and again after Open while its change is still pending.
            Assert.False(viewModel.OpenActuatorCommand.CanExecute(null) || viewModel.CloseActuatorCommand.CanExecute(null));
            var belt = actuators[1];
            Assert.True(viewModel.OpenActuatorCommand.CanExecute(belt) && viewModel.CloseActuatorCommand.CanExecute(belt));
            rig.Parent.VcgCommands.H2StateInfo.ReportCycleStart();
            Assert.False(viewModel.OpenActuatorCommand.CanExecute(belt) || viewModel.CloseActuatorCommand.CanExecute(belt));
            rig.Parent.VcgCommands.H2StateInfo.ReportCycleComplete();
            belt.Open(null);
            Assert.False(viewModel.OpenActuatorCommand.CanExecute(belt) || viewModel.CloseActuatorCommand.CanExecute(belt));
        }

        [Fact]
        public void ActuatorViewModelRaisesItsStateOnAStateChange()
        {
            var rig = new Rig();
            var air = rig.Device.VcgCommands.ActuatorCommands.Commands[0];
            var raised = new List<string>();
            new ActuatorViewModel(air).PropertyChanged += (sender, e) => raised.Add(e.PropertyName);
            air.Open(null);
            // A single Open raises IsClosed, IsOpen and State, in that order.
            Assert.Equal(new[] { "IsClosed", "IsOpen", "State" }, raised);
        }

        [Fact]
        public void DebugStreamingShowsTheLastTenThousandCharactersUntilCleanedUp()
        {
            var module = new Rig(attach: false).Parent.Commands.H2Diagnostics;
            var viewModel = new DebugStreamingDiagnosticViewModel(module);
            module.ReceiveDebugStream(Encoding.ASCII.GetBytes("boot"));
            Assert.Equal("boot", viewModel.ConsoleText);
            // Only the last 10000 characters are kept, so "boot" is pushed out by the 10000 x
            // characters. After Cleanup, new stream data no longer reaches the console text.
            module.ReceiveDebugStream(Encoding.ASCII.GetBytes(new string('x', 10000)));
            Assert.Equal(new string('x', 10000), viewModel.ConsoleText);
            viewModel.Cleanup();
            module.ReceiveDebugStream(Encoding.ASCII.GetBytes("after"));
            Assert.Equal(new string('x', 10000), viewModel.ConsoleText);
        }

        private GenericDiagnosticsProvider Provider(IVCGDevice device)
        {
            var services = new ApplicationServiceProvider();
            services.Register<IApplicationSettingsProvider>(_settings);
            return new GenericDiagnosticsProvider(device) { ApplicationServices = services, ViewFactory = new ViewFactory() };
        }

        /// <summary>Clicks an async button from a thread with no synchronization context and waits until it is done.</summary>
        private static void Click(ELBELIA.Alta.Setup.IconButtonViewModel button)
        {
            Rig.Start(() => button.Command.Execute(null)).Wait();
            // The command may report completion before the button clears IsBusy, so the test also
            // waits for that flag.
            Rig.Until(() => !button.IsBusy);
        }
    }
}
