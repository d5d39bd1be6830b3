/*
 * Defines a harvest button that switches the straw weight device into or out of glean mode on a
 * background task. IsBusy is set before the task starts and cleared in its finally block, so a
 * click that arrives during a toggle is dropped. Leaving glean selects the button and may restart
 * collection, while entering glean stops collection first and clears the selection. The button's
 * selected state is therefore the inverse of glean mode. Failures are logged and shown as a toast,
 * because nothing awaits the task.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Mvvm.Overlay.Notification;
using StrawWeight;
using ELBELIA.Devices;
using ELBELIA.Devices.VCG;
using ELBELIA.Plugins.Services;
using JS.Common.Logging;

namespace StrawWeightPlugin
{
    public class ToggleStrawWeighGleanButton : HarvestButton
    {
        public ToggleStrawWeighGleanButton(StrawWeightDevice device, ILogger logger)
        {
            Device = device;
            Logger = logger;
            Icon = Views.StrawIcon.Icon;
            // Set to 999 when the button is created.
            SortOrder = 999;
        }

        public StrawWeightDevice Device { get; }

        public ILogger Logger { get; }

        public override bool IsExclusiveSelection => false;

        public override bool IsHarvestScreenRequester => false;

        public override string Name => Device.DisplayName;

        /// <summary>
        /// Always allows the click; overlapping toggles are handled by the IsBusy check in OnClick.
        /// </summary>
        protected override bool CanClick() { return true; }

        protected override void OnClick()
        {
            Logger.Info("Straw button click");
            // A click while a previous toggle is still running is logged and ignored.
            if(IsBusy)
            {
                Logger.Warn("Straw button click, but was busy");
                return;
            }

            IsBusy = true;

            Task.Run(() =>
                     {
                         // Read once before the try block, so the catch block reports the
                         // direction that was attempted. If glean was active, exiting is true, and
                         // a failure shows the exit-glean message.
                         var exiting = Device.IsGleanModeActive;
                         try
                         {
                             var stopwatch = Stopwatch.StartNew();
                             if(exiting)
                             {
                                 Logger.Info("Straw Exiting Glean mode");
                                 Device.ExitGlean();
                                 // Selected means the device is out of glean mode.
                                 IsSelected = true;
                                 Logger.Debug("Glean mode exited on straw");

                                 // The parent being on in Glean mode does not affect us in any way. It may be the case that
                                 // we toggled out of Glean automatically as a result of entering Harvest mode.
                                 var parentEnabled = Device.AttachedParent?.CollectionEnabled;
                                 // With no attached parent, parentEnabled is null and counts as
                                 // false. Collection restarts only when the parent collects and
                                 // harvest mode is not active.
                                 if((parentEnabled ?? false) && !Device.VcgCommands.H2StateInfo.HarvestModeActive)
                                 {
                                     Logger.Info("Enabling collection on straw because parent has collection enabled");
                                     Device.StartCollection();
                                 }
                             }
                             else
                             {
                                 Logger.Info("Entering Glean mode");
                                 // Collection is stopped before EnterGlean is called.
                                 Device.StopCollection();
                                 Device.EnterGlean();
                                 IsSelected = false;
                             }

                             Logger.Info($"Finished straw button toggle {stopwatch.ElapsedMilliseconds} ms");
                         }
                         catch(Exception e)
                         {
                             // Nothing observes this task, so a failed toggle is logged and shown here.
                             Logger.Error(e.Message, e);
                             ToastNotification.SendError(e.Message, exiting
                                 ? ELBELIA.Alta.Properties.Resource.Failed_to_exit_glean_mode
                                 : ELBELIA.Alta.Properties.Resource.Failed_to_enter_glean_mode);
                         }
                         finally
                         {
                             // Cleared even on failure, so a failed toggle does not leave the
                             // button permanently busy.
                             IsBusy = false;
                         }
                     });
        }
    }
}
