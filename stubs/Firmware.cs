// Stand-in for the maker's device framework, ELBELIA.Devices.Firmware: firmware installers and the
// firmware version a module reports.
using System;
using System.Collections.Generic;
using System.Linq;
using ELBELIA.Devices.VCG;

namespace ELBELIA.Devices.Firmware
{
    public class FirmwareUpdateRequiredException : Exception
    {
        public FirmwareUpdateRequiredException(string message)
            : base(message)
        {
        }
    }

    /// <summary>The firmware version of a module; a version that was never reported meets any requirement.</summary>
    public class FirmwareInfo
    {
        private Version _version;

        /// <summary>Entry point: the version the module reports.</summary>
        public void ReportVersion(Version version) => _version = version;

        /// <summary>The stand-in caches nothing: every read takes the version the module reported.</summary>
        public void InvalidateVersion()
        {
        }

        internal Version Read() => _version;
    }

    public interface IFirmwareInstaller
    {
        void ValidateFirmwareVersionRequirement(List<IDeviceModule> outdatedModules, int timeoutMs);
    }

    public abstract class FirmwareInstaller : IFirmwareInstaller
    {
        public abstract void ValidateFirmwareVersionRequirement(List<IDeviceModule> outdatedModules, int timeoutMs);
    }

    public class VCGFirmwareInstaller : FirmwareInstaller
    {
        private readonly VCGDevice _device;
        private readonly Version _requirement;

        public VCGFirmwareInstaller(VCGDevice device, Version requirement)
        {
            _device = device;
            _requirement = requirement;
        }

        public bool SupportActuatorModules { get; set; }

        /// <summary>No firmware is installed by the stand-in, so the path is not searched.</summary>
        public void AddSearchPath(string path)
        {
        }

        /// <summary>Adds each hardware module older than the requirement to the list, and throws when there is one.</summary>
        public override void ValidateFirmwareVersionRequirement(List<IDeviceModule> outdatedModules, int timeoutMs)
        {
            outdatedModules.AddRange(_device.GetHardwareModules().OfType<VCGHardwareModule>().Where(m => m.FirmwareInfo.Read() is Version version && version < _requirement));
            if (outdatedModules.Count > 0)
            {
                throw new FirmwareUpdateRequiredException($"Firmware update required to {_requirement} for {string.Join(", ", outdatedModules.Select(m => m.Name))}");
            }
        }
    }
}
