using System;
using System.IO;
using System.Linq;
using ELBELIA.Devices.VCG;
using StrawWeight;
using Xunit;

namespace StrawWeight.Tests
{
    public class AttachTests
    {
        [Fact]
        public void AttachedDeviceTakesParentProcessorAndRaisesEvacuationDelay()
        {
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var parent = new H2GrainGage(root, root);
            parent.Enable();
            var device = new StrawWeightDevice(root, root) { EnableOnAttach = true };
            device.VcgCommands.WeightSensor.EvacuationDelay.SetValue(50);
            device.Enable();
            device.AttachToCollector(parent);
            Assert.Same(parent.CommandProcessor, device.CommandProcessor);
            Assert.True(device.IsEnabled);
            Assert.Equal(100, device.VcgCommands.WeightSensor.EvacuationDelay.Value);
        }
    }
}
