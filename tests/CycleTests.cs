/*
 * Exercises the straw weight device's plot cycle through a rig that records every command the
 * device sends as a string in Sent, while the tests report plot start, weight and plot completion
 * themselves. Most tests build a collecting rig, press enter, wait for a sent command, then call
 * RunPlot so the cycle can finish and release the evacuation lock. Tare, glean, diagnostics, trait
 * translation, script checks on enable and error handling are tested on the same device type.
 * NotificationLog.Shown holds the notification texts the tests look for.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ELBELIA.Alta.Map;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Scripting;
using ELBELIA.Devices.VCG;
using Mvvm.Overlay.Notification;
using Xunit;

namespace StrawWeight.Tests
{
    public class CycleTests
    {
        /// <summary>
        /// The scripts that enabling is expected to report when they are absent; the Glean script
        /// is not among them, and the validation test checks that it is never named.
        /// </summary>
        private static readonly string[] RequiredScripts = { "Plot.py", "Initialization.py", "CollectionSetup.py", "Tare.py" };

        [Fact]
        public void EnterPressRunsOneCycleUnderTheEvacuationLockWithOrWithoutEnableOnAttach()
        {
            var rig = Collecting();
            rig.Device.HandleEnterPress();
            Rig.Until(() => rig.Sent.Contains("CycleManual"));
            Assert.Equal(1, rig.Device.CurrentPlot);
            // While the cycle holds the NoEvacDuringCycle lock, an evacuation request must ask for
            // confirmation; the last Until checks that this stops once the lock is released.
            Assert.True(rig.Device.VcgCommands.H2StateInfo.RequestEvacConfirmation());
            RunPlot(rig, 1.5);
            Rig.Until(() => rig.Sent.Contains("Lock None"));
            // SkipWhile drops everything sent before the first Lock command, such as the attach
            // and harvest commands, so only the cycle's own order is compared: lock first, then
            // the manual cycle, then air opened, then the lock released.
            Assert.Equal(new[] { "Lock NoEvacDuringCycle", "CycleManual", "Open Air", "Lock None" }, rig.Sent.SkipWhile(s => !s.StartsWith("Lock")));
            Rig.Until(() => !rig.Device.VcgCommands.H2StateInfo.RequestEvacConfirmation());

            // Same cycle with EnableOnAttach off; the device's collection is started by hand after
            // the parent's, and the cycle is still expected to run as plot 1.
            var unattached = new Rig(before: d => d.EnableOnAttach = false);
            unattached.Collect();
            unattached.Device.StartCollection();
            unattached.Device.HandleEnterPress();
            Rig.Until(() => unattached.Sent.Contains("CycleManual"));
            RunPlot(unattached, 1.5);
            Rig.Until(() => unattached.Sent.Contains("Lock None"));
            Assert.Equal(1, unattached.Device.CurrentPlot);
        }

        [Fact]
        public void EnterPressQueuesThePlotScriptAndSendsNoManualCycleWhileAFlushIsPending()
        {
            // There are two ways to suppress CycleManual: a Plot.py script in the scripts folder,
            // or automatic mode while FlushPending is set. In both cases the lock is still taken
            // and released around the plot.
            var scripted = Collecting(d => Rig.WriteScripts(d, "Plot.py"));
            var flushing = Collecting(d => d.CollectionMode = CollectionMode.Automatic);
            flushing.Device.VcgCommands.H2StateInfo.FlushPending = true;
            foreach (var rig in new[] { scripted, flushing })
            {
                rig.Device.HandleEnterPress();
                Rig.Until(() => rig.Sent.Contains("Lock NoEvacDuringCycle"));
                RunPlot(rig, 1);
                Rig.Until(() => rig.Sent.Contains("Lock None"));
                Assert.DoesNotContain("CycleManual", rig.Sent);
            }
        }

        [Fact]
        public void EnterPressWaitsForTheStartDelayAndIsIgnoredInGlean()
        {
            // With a 1000 ms start delay, the plot number is still 0 after 400 ms and becomes 1
            // only once the delay has passed.
            var delayed = Collecting(d => d.CycleStartDelay.SetValue(1000));
            delayed.Device.HandleEnterPress();
            Thread.Sleep(400);
            Assert.Equal(0, delayed.Device.CurrentPlot);
            Rig.Until(() => delayed.Device.CurrentPlot == 1);
            RunPlot(delayed, 1);

            var gleaning = Collecting();
            // In glean the press is ignored completely: no plot is counted and not even a lock
            // command is sent.
            gleaning.Device.EnterGlean();
            gleaning.Device.HandleEnterPress();
            Thread.Sleep(200);
            Assert.Equal(0, gleaning.Device.CurrentPlot);
            Assert.DoesNotContain(gleaning.Sent, s => s.StartsWith("Lock"));
        }

        [Fact]
        public void SecondPressIsPostponedUntilTheFirstPlotCompletes()
        {
            var rig = Collecting();
            // The pool is held so that the first press cannot get going before the second one
            // arrives; the second press must then show the postponed notification and block.
            var pool = Rig.HoldThreadPool();
            var second = Rig.Start(() =>
            {
                rig.Device.HandleEnterPress();
                rig.Device.HandleEnterPress();
            });
            Rig.Until(() => NotificationLog.Shown.Any(s => s.Contains("Cycle Request Postponed")));
            pool.Set();
            Rig.Until(() => rig.Sent.Contains("CycleManual"));
            // The second press has still not returned after the first plot has started; it returns
            // only after RunPlot completes plot 1, and then plot 2 starts.
            Assert.False(second.IsCompleted);
            Assert.Equal(1, rig.Device.CurrentPlot);
            RunPlot(rig, 1);
            Assert.True(second.Wait(5000));
            Rig.Until(() => rig.Device.CurrentPlot == 2);
            RunPlot(rig, 2);
        }

        [Fact]
        public void PlotAwaitsItsWeightRecordsItsTimeAndReleasesTheHooks()
        {
            var rig = Collecting();
            rig.Device.HandleEnterPress();
            Rig.Until(() => rig.Sent.Contains("CycleManual"));
            Assert.True(rig.Device.IsProcessing);
            // PostPlotHook runs in the background because it returns only once the plot has
            // finished.
            var postPlot = Rig.Start(() => rig.Device.PostPlotHook(1, 0, 0));
            var states = rig.Device.VcgCommands.H2StateInfo;
            states.ReportPlotStart();
            Thread.Sleep(50);
            // ReportPlotComplete must block until a weight is reported; the IsCompleted check
            // after 100 ms proves that it waits.
            var complete = Rig.Start(() => states.ReportPlotComplete());
            Thread.Sleep(100);
            Assert.False(complete.IsCompleted);
            rig.Device.VcgCommands.WeightSensor.ReportWeight(12.5);
            Assert.True(complete.Wait(5000) && postPlot.Wait(5000));
            Assert.Equal(12.5, rig.Device.Weight.Value);
            // At least 50 + 100 ms pass between plot start and the weight report, so the recorded
            // time is about 150 ms or more; the lower bound of 140 leaves room for timer
            // granularity.
            Assert.InRange(rig.Device.CycleTime.Value, 140, 5000);
            Assert.False(rig.Device.IsProcessing);

            // The finished plot leaves measurements in the aggregator, and the next PrePlotHook
            // clears them.
            Assert.NotEmpty(rig.Device.GrainMeasurementAggregator.Measurements);
            rig.Device.PrePlotHook(1, 0, 0);
            Assert.Empty(rig.Device.GrainMeasurementAggregator.Measurements);
        }

        [Fact]
        public void TareSendsTheCommandOrRunsTheTareScript()
        {
            var plain = new Rig();
            // One counter is shared by both rigs, so after the plain tare it reads 1 and after the
            // scripted tare it reads 2.
            int tared = 0;
            plain.Device.Tared += (sender, e) => tared++;
            plain.Device.Tare();
            Assert.Contains("Tare", plain.Sent);
            Assert.Equal(1, tared);

            // With Tare.py present, the script runs instead of the Tare command, and Tared is
            // still raised.
            var scripted = new Rig(before: d => Rig.WriteScripts(d, "Tare.py"));
            scripted.Device.Tared += (sender, e) => tared++;
            scripted.Device.Tare();
            Assert.DoesNotContain("Tare", scripted.Sent);
            Assert.Equal(2, tared);

            File.Delete(Path.Combine(scripted.Device.ScriptsPath, "Tare.py"));
            // Once the script file is gone, Tare throws ScriptException and Tared is not raised,
            // so the count stays at 2.
            Assert.Throws<ScriptException>(() => scripted.Device.Tare());
            Assert.Equal(2, tared);
        }

        [Fact]
        public void GleanIgnoresCyclesAndEndsWithDiagnostics()
        {
            var rig = Collecting();
            var controls = rig.Device.VcgCommands.H2ControlCommands;
            rig.Device.EnterGlean();
            Assert.True(rig.Device.IsGleanModeActive);
            rig.Device.Cycle();
            Assert.DoesNotContain("CycleManual", rig.Sent);
            rig.Device.ExitGlean();
            Assert.False(rig.Device.IsGleanModeActive);

            rig.Device.EnterGlean();
            // Disabling diagnostics also leaves glean and sets the controller's DiagnosticsDisable
            // flag; enabling clears that flag again.
            rig.Device.DisableDiagnostics();
            Assert.False(rig.Device.IsGleanModeActive);
            Assert.True(controls.DiagnosticsDisable);
            rig.Device.EnableDiagnostics();
            Assert.False(controls.DiagnosticsDisable);
        }

        [Fact]
        public void TranslationPrefixesTheDevicesWeightAndItsCycleTimeOnly()
        {
            var rig = new Rig();
            // Only this device's own Weight and CycleTime get the SW prefix, and CycleTime's
            // display name is prefixed as well. Arguments already marked Handled, and the parent
            // gauge's Weight, keep their names unchanged.
            Assert.Equal("SW Weight", ReservedTraits.Translate(new DevicePropertyTranslationEventArgs(rig.Device.Weight)).Name);
            var cycleTime = ReservedTraits.Translate(new DevicePropertyTranslationEventArgs(rig.Device.CycleTime));
            Assert.Equal("SW CycleTime SW CycleTime", cycleTime.Name + " " + cycleTime.DisplayName);

            var handled = ReservedTraits.Translate(new DevicePropertyTranslationEventArgs(rig.Device.Weight) { Handled = true });
            Assert.Equal("Weight", handled.Name);
            Assert.Equal("Weight", ReservedTraits.Translate(new DevicePropertyTranslationEventArgs(rig.Parent.Weight)).Name);
        }

        [Fact]
        public void EnablingReportsTheMissingRequiredScriptsOnly()
        {
            var bare = new Rig(attach: false);
            bare.Device.Enable();
            // Single makes sure all missing scripts are reported in one notification, not one
            // notification per file.
            string report = NotificationLog.Shown.Single(s => s.Contains("script validation"));
            Assert.All(RequiredScripts, name => Assert.Contains(name, report));
            Assert.DoesNotContain("Glean", report);

            var complete = new Rig(attach: false, before: d => Rig.WriteScripts(d, RequiredScripts));
            complete.Device.Enable();
            Assert.DoesNotContain(NotificationLog.Shown, s => s.Contains("script validation"));
        }

        [Fact]
        public void WeightTrippingIsIgnoredAndOtherErrorsGetTheBaseMessage()
        {
            var device = new Rig(attach: false).Device;
            // A WeightTripping error yields no message and is ignored; other errors get a message
            // that names the error.
            Assert.Null(device.HandleError(VcgErrors.WeightTripping));
            Assert.Contains("HopperNotEmpty", device.HandleError(VcgErrors.HopperNotEmpty));
        }

        /// <summary>
        /// Applies the before configuration to the device ahead of attach, then starts collection.
        /// </summary>
        private static Rig Collecting(Action<StrawWeightDevice> before = null)
        {
            var rig = new Rig(before: before);
            rig.Collect();
            return rig;
        }

        /// <summary>
        /// The weight is reported before completion because ReportPlotComplete blocks until a
        /// weight has arrived.
        /// </summary>
        private static void RunPlot(Rig rig, double weight)
        {
            rig.Device.VcgCommands.H2StateInfo.ReportPlotStart();
            rig.Device.VcgCommands.WeightSensor.ReportWeight(weight);
            rig.Device.VcgCommands.H2StateInfo.ReportPlotComplete();
        }
    }
}
