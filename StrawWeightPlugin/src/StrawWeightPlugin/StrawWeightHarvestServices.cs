/*
 * Ties the straw weight device into the harvest screen. It supplies one toggle button and draws
 * the straw icon through a static icon-converter event. A cycle button PreviewClick handler blocks
 * cycling while the device is still working on a plot. Both subscriptions are made in the
 * constructor and removed in Cleanup. Entering harvest syncs the button's selection to whether the
 * device is enabled.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using Mvvm.Overlay.Notification;
using StrawWeight;
using ELBELIA.Alta;
using ELBELIA.Alta.Setup;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Alta.Views;
using ELBELIA.Alta.Views.Converters;
using ELBELIA.Devices;
using ELBELIA.Devices.VCG;
using ELBELIA.Plugins;
using ELBELIA.Plugins.Hosting;
using ELBELIA.Plugins.Services;
using JS.Common.Logging;


namespace StrawWeightPlugin
{
    public class StrawWeightHarvestServices : IHarvestService
    {
        public StrawWeightDevice Device { get; }

        public StrawWeightHarvestServices(StrawWeightDevice device, PluginConfiguration configuration)
        {
            Device = device;
            // Logger must be assigned before the button is built, because the button receives this
            // same logger.
            Logger = configuration.ApplicationServiceProvider.GetLogger(nameof(StrawWeightHarvestServices));
            Button = new ToggleStrawWeighGleanButton(device, Logger);
            HarvestButtons = new[] { Button };
            // These are static and host-wide subscriptions; Cleanup removes them when the plugin is
            // destroyed.
            ButtonIconConverter.FindCustomIcon += OnProvideCustomIcon;
            CycleButton = configuration.ApplicationServiceProvider.GetService<ICycleButtonStateMachine>();
            CycleButton.PreviewClick += OnCycleButtonClicked;
        }

        private void OnCycleButtonClicked(object sender, HandledEventArgs e)
        {
            // A disabled device never blocks the cycle button.
            if (!Device.IsEnabled)
            {
                return;
            }

            if (Device.IsPlotInProgress || Device.IsProcessing)
            {
                // The click is marked handled and the user is warned while a plot is in progress
                // or data is being processed. Otherwise the click is only logged and left
                // unhandled.
                e.Handled = true;
                ToastNotification.SendWarning($"{Device.DisplayName} is still processing data from the previous plot.", "Cycle request ignored");
            }
            else
            {
                Logger.Debug("Cycle button clicked");
            }
        }

        public ICycleButtonStateMachine CycleButton { get; }

        public void Cleanup()
        {
            ButtonIconConverter.FindCustomIcon -= OnProvideCustomIcon;
            // Both handlers must be removed here, because the icon converter event is static and
            // would otherwise keep this instance alive.
            CycleButton.PreviewClick -= OnCycleButtonClicked;
        }

        public ToggleStrawWeighGleanButton Button { get; }

        public ILogger Logger { get; }

        public IEnumerable<HarvestButton> HarvestButtons { get; }

        public void OnEnterHarvest(IPluginHost pluginHost, IHarvestScreenManager manager, IApplicationServiceProvider serviceProvider)
        {
            Logger.Info("Entering Harvest with Straw Weigh enabled");
            // Selection mirrors the device's enabled state each time harvest is entered.
            Button.IsSelected = Button.Device.IsEnabled;
        }

        public void OnExitHarvest()
        {
        }

        private void OnProvideCustomIcon(object sender, CustomButtonIconEventArgs e)
        {
            // Ignores every other icon, so other subscribers can still supply those.
            if(e.Icon != Views.StrawIcon.Icon)
            {
                return;
            }

            Logger.Debug("Providing custom straw icon element");
            e.IconView = new Views.StrawIcon();
        }
    }
}
