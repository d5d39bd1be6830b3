// Does the host's part for one straw weight device: attaches it to the parent grain gauge stand-in,
// weighs one plot per weight given on the command line, then tares, gleans and detaches.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using ELBELIA.Devices.VCG;
using StrawWeight;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Returns 1 when no weight is given and 0 after every plot has been weighed; a weight that
        /// double.Parse cannot read throws and ends the run.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: mono Example.exe WEIGHT [WEIGHT ...]   (one plot per weight, such as 12.5 13.1)");
                return 1;
            }

            // Each run gets a new folder name under the temp path, built from a GUID in its "N"
            // form of 32 hex digits with no dashes, and both devices take it as both of their
            // roots.
            string root = Path.Combine(Path.GetTempPath(), "strawweight-example-" + Guid.NewGuid().ToString("N"));
            var parent = new H2GrainGage(root, root);
            parent.Enable();
            var device = new StrawWeightDevice(root, root) { EnableOnAttach = true };
            device.Enable();
            device.AttachToCollector(parent);
            var states = device.VcgCommands.H2StateInfo;
            device.VcgCommands.Heartbeat.ReportNodeState(NodeState.Operational);
            parent.StartCollection();

            // Sent hands back a copy of the list, taken under a lock, so each read sees the
            // commands sent up to that moment, in order.
            var sent = parent.CommandProcessor;
            foreach (string arg in args)
            {
                // Parsing with the invariant culture reads "12.5" as 12.5 whatever the machine's
                // locale is. It also takes the comma as a group separator, so "12,5" reads as 125
                // rather than failing.
                double weight = double.Parse(arg, CultureInfo.InvariantCulture);
                // Counting first lets Skip(before) look only at this plot's commands, so a
                // "CycleManual" or "Lock None" left over from an earlier plot cannot end a wait
                // early.
                int before = sent.Sent.Count;
                device.HandleEnterPress();
                // WaitFor gives up silently, so the plot goes ahead even if the command never
                // shows; the printed line then shows what was actually sent.
                WaitFor(() => sent.Sent.Skip(before).Contains("CycleManual"));
                states.ReportPlotStart();
                Thread.Sleep(100);
                device.VcgCommands.WeightSensor.ReportWeight(weight);
                states.ReportPlotComplete();
                WaitFor(() => sent.Sent.Skip(before).Contains("Lock None"));
                Console.WriteLine($"PLOT {device.CurrentPlot}: Weight {device.Weight.Value.ToString(CultureInfo.InvariantCulture)}, CycleTime {device.CycleTime.Value} ms, sent: {string.Join(", ", sent.Sent.Skip(before))}");
            }

            // Marks the end of the plot commands, so the last line lists only what the tare,
            // glean, stop and detach steps sent.
            int last = sent.Sent.Count;
            device.Tare();
            device.EnterGlean();
            device.ExitGlean();
            parent.StopCollection();
            device.DetachFromCollector(parent);
            Console.WriteLine($"AFTER THE PLOTS, sent: {string.Join(", ", sent.Sent.Skip(last))}");
            return 0;
        }

        /// <summary>
        /// Polls every 20 ms for at most 250 tries, about 5 seconds, and returns without saying
        /// whether the condition held. A condition that is already true returns at once with no
        /// sleep.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 250 && !condition(); i++)
            {
                Thread.Sleep(20);
            }
        }
    }
}
