// Stand-in for the host's map and trait types, ELBELIA.Alta.Map.
using System;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Alta.Map
{
    public class DataPosition
    {
    }

    public class IdentifierConfiguration
    {
    }

    public static class ReservedTraits
    {
        public static event EventHandler<DevicePropertyTranslationEventArgs> TranslateDeviceProperty;

        /// <summary>The host asks the devices to name a property's trait.</summary>
        public static DevicePropertyTranslationEventArgs Translate(DevicePropertyTranslationEventArgs e)
        {
            TranslateDeviceProperty?.Invoke(null, e);
            return e;
        }
    }
}
