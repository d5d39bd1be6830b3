/*
 * Supplies calibrators for a VCG device: one slope-and-motion calibrator when the device is a
 * straw weigher, otherwise none. The list is cached and dropped whenever the device reports a
 * grain gage type change, so the next read rebuilds it for the new type.
 */
using System.Collections.Generic;

using ELBELIA.Alta.Views;
using ELBELIA.Devices;
using ELBELIA.Devices.Calibration;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Calibration;
using ELBELIA.Plugins;

using JS.Common.Logging;

namespace StrawWeightPlugin
{
    public class StrawWeightCalibrationProvider : ICalibratorProvider
    {
        private readonly IVCGDevice _grainGage;
        private readonly PluginConfiguration _configuration;

        private IList<ICalibrator> _calibrators;
        public StrawWeightCalibrationProvider(IVCGDevice grainGage, PluginConfiguration configuration)
        {
            _grainGage = grainGage;
            _configuration = configuration;
            // Only a VCGDevice exposes the type-change event; for other implementations the first
            // built list is kept.
            if (_grainGage is VCGDevice device)
            {
                device.GrainGageTypeChanged += OnGrainGageTypeChanged;
            }
        }

        private void OnGrainGageTypeChanged(object sender, DevicePropertyChangedEventArgs<GrainGageType> e)
        {
            _calibrators = null;
        }

        public IList<ICalibrator> Calibrators
        {
            get 
            {
                if (_calibrators != null)
                {
                    return _calibrators;
                }
                _calibrators = new List<ICalibrator>();
                // For any other type the list is empty, not null.
                if (_grainGage.GrainGageType == GrainGageType.StrawWeigher)
                {
                    _calibrators.Add(new GatewaySlopeAndMotionCalibrator(_grainGage));
                }
                return _calibrators;
            }
        }

        public bool IsDiagnosticsEnabled { get; set; }
    }
}
