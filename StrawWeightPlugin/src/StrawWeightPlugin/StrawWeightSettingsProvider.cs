/*
 * Adapts a VCG device for the setup screen, passing its name, image, settings and info straight
 * through. It adds three panel items: a calibration group backed by its own
 * StrawWeightCalibrationProvider, a firmware list and a factory reset item. SettingsChanged
 * subscriptions are forwarded to the device's own event.
 */
using System;
using System.Collections.Generic;

using ELBELIA.Alta.Setup;
using ELBELIA.Alta.ViewModels.Setup;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.VCG;
using ELBELIA.Plugins;
using ELBELIA.Alta.Views;

using JS.Common.Logging;

namespace StrawWeightPlugin
{
    public class StrawWeightSettingsProvider : IOrderedSettingPanelProvider
    {
        private IList<ISettingPanelItem> _items;
        private readonly StrawWeightCalibrationProvider _calibrationProvider;
        private IViewFactory _viewFactory;
        private ILogger _logger;

        public StrawWeightSettingsProvider(VCGDevice device, PluginConfiguration configuration)
        {
            GenVcgDevice = device;
            _viewFactory = configuration.ApplicationServiceProvider.GetService<IViewFactory>();
            _logger = configuration.ApplicationServiceProvider.GetLogger("StrawWeightPlugin");
            // Created once here, so its calibrator cache and type-change subscription last as long
            // as this provider.
            _calibrationProvider = new StrawWeightCalibrationProvider(GenVcgDevice, configuration);
        }

        public VCGDevice GenVcgDevice { get; }

        public string DisplayName => GenVcgDevice.DisplayName;

        public string ImagePath => GenVcgDevice.ImagePath;

        public ISettingsProvider SettingsProvider => GenVcgDevice;

        public IInfoProvider InfoProvider => GenVcgDevice;

        /// <summary>
        /// Built on first read; later reads return the same list and item instances.
        /// </summary>
        public IList<ISettingPanelItem> PanelItems => _items ?? (_items = new List<ISettingPanelItem>()
        {
            new CalibrationSetupGroup(_calibrationProvider, GenVcgDevice, GenVcgDevice.DescriptionProvider, _viewFactory, _logger),
            new FirmwareListItem(GenVcgDevice,GenVcgDevice, _viewFactory, _logger), 
            new FactoryResetPanelItem(GenVcgDevice, _viewFactory, _logger)
        });

        /// <summary>
        /// Adding or removing a handler here adds or removes it on the device directly; this class
        /// keeps no list of its own.
        /// </summary>
        public event EventHandler SettingsChanged
        {
            add => GenVcgDevice.SettingsChanged += value;
            remove => GenVcgDevice.SettingsChanged -= value;
        }

        public void Cleanup() { }

        public int Order => 0;

        public object Icon => null;

        public bool IsVisible => true;

        public IEnumerable<IconButtonViewModel> Buttons { get; }
    }
}
