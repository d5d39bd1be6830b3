/*
 * Creates a single StrawWeightDevice per creator and builds its settings, diagnostics and harvest
 * providers. RegisterServices publishes those providers and DestroyPlugin tears them down.
 * CreatePlugin must run first, because the providers are null until then. The device's enable,
 * disable and settings-saved events all update the title bar postfix. It shows the grain gage type
 * and, when found, the parent device's name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using Mvvm.Overlay.Notification;

using ELBELIA.Alta.Messaging;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Plugins;
using ELBELIA.Plugins.Services;
using ELBELIA.Alta.Views;

using JS.Common.Logging;

using StrawWeight;

namespace StrawWeightPlugin
{
    public class StrawWeightDeviceCreator : IPluginCreator
    {
        private StrawWeightDevice _device;
        private PluginConfiguration _pluginConfiguration;
        private bool _invalidating;
        private bool _appendedGGName;
        public StrawWeightSettingsProvider SettingsProvider { get; private set; }
        public GenericDiagnosticsProvider DiagnosticsProvider { get; private set; }

        /// <summary>
        /// Repeated calls return the existing device and ignore the new configuration.
        /// </summary>
        public IEnableable CreatePlugin(PluginConfiguration configuration)
        {
            if (_device != null)
            {
                return _device;
            }
            _pluginConfiguration = configuration;
            IDeviceLoggerProvider deviceLoggerProvider = _pluginConfiguration.ApplicationServiceProvider.GetService<IDeviceLoggerProvider>();

            _device = new StrawWeightDevice(configuration.ConfigurationRoot, configuration.PluginRoot, deviceLoggerProvider)
            {
                EnableOnAttach = true
            };

            _device.DiagnosticLogger = new DiagnosticLogger("StrawWeight-Diagnostics.csv");
            _device.Enabled += OnDeviceEnabled;
            _device.Disabled += OnDeviceDisabled;
            _device.SettingsSaved += OnSettingsSaved;
            SettingsProvider = new StrawWeightSettingsProvider(_device, configuration);
            DiagnosticsProvider = new GenericDiagnosticsProvider(_device);

            var fileVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
                
            // string.Contains is ordinal and case-sensitive: a product version like 1.2.0-beta
            // triggers the warning, but 1.2.0-Beta does not.
            if (fileVersion.Contains("alpha")
                || fileVersion.Contains("beta")
                || fileVersion.Contains("dev"))
            {
                UserNotification.SendWarning("Straw weight plugin is beta software", "Beta Softare");
            }
            HarvestServices = new StrawWeightHarvestServices(_device, configuration);
            return _device;
        }

        public IHarvestService HarvestServices { get; private set; }

        private void OnDeviceDisabled(object sender, DisabledEventArgs e)
        {
            InvalidateGrainGageTypeForTitlebar();
        }

        private void OnDeviceEnabled(object sender, EnabledEventArgs e)
        {
            InvalidateGrainGageTypeForTitlebar();
        }

        private void OnSettingsSaved(object sender, EventArgs e)
        {
            InvalidateGrainGageTypeForTitlebar();
        }

        /// <summary>
        /// Waits 200 ms, then rewrites the title bar postfix. While enabled it appends the grain
        /// gage type; while disabled it removes what was added.
        /// </summary>
        private async void InvalidateGrainGageTypeForTitlebar()
        {
            // Calls arriving while a run is pending or in progress, including during the 200 ms
            // delay, are dropped.
            if (_invalidating)
            {
                return;
            }
            if (_device?.VcgCommands ==  null)
            {
                return;
            }

            _invalidating = true;
            await Task.Delay(200);
            
            try
            {
                var grainGageType = _device.VcgCommands.SystemSettings.GrainGageType.DisplayValue;
                
                if (_device.IsEnabled)
                {
                    _device.Logger.Debug($"Changing title bar post fix from {TitleBarMessage.TitleBarPostfix} to {grainGageType}");
                    
                    var titleBarMessagePostFix = TitleBarMessage.TitleBarPostfix ?? String.Empty;

                    if (TitleBarMessage.TitleBarPostfix == null)
                    {
                        // Reads a private field by reflection. If the field is absent or its value
                        // is null, no parent name is added and _appendedGGName stays false.
                        var parentDeviceField = typeof(StrawWeightDevice).GetField("_parentDevice", BindingFlags.NonPublic | BindingFlags.Instance);
                        var gg = parentDeviceField?.GetValue(_device);
                        if (gg != null)
                        {
                            _appendedGGName = true;
                            titleBarMessagePostFix = " - " + ((IPlotCollector) gg).DisplayName; 
                        }
                    }

                    // Example: postfix null, parent name GG1 and type Straw give " - GG1 - Straw".
                    // A later run with type Straw finds it already in the postfix and leaves it
                    // unchanged.
                    if (TitleBarMessage.TitleBarPostfix == null || !titleBarMessagePostFix.Contains(grainGageType))
                    {
                        TitleBarMessage.TitleBarPostfix = $"{titleBarMessagePostFix} - {grainGageType}";
                    }
                }
                else if (!_device.IsEnabled && TitleBarMessage.TitleBarPostfix != null)
                {
                    // Once a parent name was appended, disabling clears the whole postfix.
                    if (_appendedGGName)
                    {
                        TitleBarMessage.TitleBarPostfix = null;
                    }
                    else
                    {
                        // Cuts at the last hyphen, so "A - Straw" becomes "A " and keeps the
                        // trailing space.
                        TitleBarMessage.TitleBarPostfix = TitleBarMessage.TitleBarPostfix.Substring(0, TitleBarMessage.TitleBarPostfix.LastIndexOf("-", StringComparison.Ordinal));
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged, not rethrown, so _invalidating is still reset and later calls
                // can run.
                _device?.Logger.Info(e.Message, e);
            }
            _invalidating = false;
        }

        /// <summary>
        /// Unsubscribes from the device before disposing it. Clearing _device lets a later
        /// CreatePlugin build a new device.
        /// </summary>
        public void DestroyPlugin()
        {
            if (_device == null)
            {
                return;
            }
            if (DiagnosticsProvider != null)
            {
                DiagnosticsProvider.DestroyViews();
                DiagnosticsProvider = null;
            }
            SettingsProvider?.Cleanup();
            (HarvestServices as StrawWeightHarvestServices)?.Cleanup();
            _device.Enabled -= OnDeviceEnabled;
            _device.SettingsSaved -= OnSettingsSaved;
            _device.Disabled -= OnDeviceDisabled;
            _device.Dispose();
            _device = null;
        }

        /// <summary>
        /// Registers whatever the properties hold; before CreatePlugin all three are null.
        /// </summary>
        public void RegisterServices(IPluginServiceRegistrar serviceRegistrar)
        {
            serviceRegistrar.RegisterService(DiagnosticsProvider);
            serviceRegistrar.RegisterService(SettingsProvider);
            serviceRegistrar.RegisterService(HarvestServices);
        }

        public IReadOnlyDictionary<string, object> ConfigurationData { get; }
    }
}
