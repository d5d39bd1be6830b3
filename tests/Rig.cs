using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ELBELIA.Devices.VCG;
using Mvvm.Overlay.Notification;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StrawWeight.Tests
{
    /// <summary>Does the host's part: an enabled parent grain gauge and a straw weight device attached to it.</summary>
    internal sealed class Rig
    {
        public Rig(bool attach = true, Action<StrawWeightDevice> before = null)
        {
            NotificationLog.Clear();
            Parent = new H2GrainGage(Root, Root);
            Parent.Enable();
            Device = new StrawWeightDevice(Root, Root) { EnableOnAttach = true };
            before?.Invoke(Device);
            if (attach)
            {
                Device.Enable();
                Device.AttachToCollector(Parent);
            }
        }

        public string Root { get; } = Path.Combine(Path.GetTempPath(), "strawweight-" + Guid.NewGuid().ToString("N"));

        public H2GrainGage Parent { get; }

        public StrawWeightDevice Device { get; }

        public IReadOnlyList<string> Sent => Parent.CommandProcessor.Sent;

        public void Collect()
        {
            Device.VcgCommands.Heartbeat.ReportNodeState(NodeState.Operational);
            Parent.StartCollection();
        }

        /// <summary>Writes the named scripts into the device's configuration Scripts folder.</summary>
        public static void WriteScripts(StrawWeightDevice device, params string[] names)
        {
            string folder = Path.Combine(device.ConfigurationRoot, StrawWeightDevice.ScriptsFolderName);
            Directory.CreateDirectory(folder);
            foreach (string name in names)
            {
                File.WriteAllText(Path.Combine(folder, name), "# " + name);
            }
        }

        /// <summary>Runs a call that blocks on a thread of its own, so it does not wait for a pool thread.</summary>
        public static Task Start(Action action) => Task.Factory.StartNew(action, TaskCreationOptions.LongRunning);

        /// <summary>Keeps every pool thread busy until the returned event is set, so a task queued meanwhile does not start.</summary>
        public static ManualResetEventSlim HoldThreadPool()
        {
            var hold = new ManualResetEventSlim();
            int started = 0, queued = 0;
            do
            {
                queued++;
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    Interlocked.Increment(ref started);
                    hold.Wait();
                });
            }
            while (SpinWait.SpinUntil(() => started == queued, 100));
            return hold;
        }

        public static void Until(Func<bool> condition, int timeoutMs = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < timeoutMs, "condition not met in time");
                Thread.Sleep(20);
            }
        }
    }
}
