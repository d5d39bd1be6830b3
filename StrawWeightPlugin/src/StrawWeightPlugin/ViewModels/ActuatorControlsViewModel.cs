/*
 * Presents a list of actuators, each with Open and Close commands, and reports failed actuations
 * to the user. The constructor wraps every actuator except the stopper type in an
 * ActuatorViewModel and subscribes to its StateChanged; Cleanup removes those same subscriptions.
 * Opening or closing logs the request, issues the device command, then starts a watchdog task that
 * waits for the command result. The watchdog resets pending flags and shows an error toast when
 * the command fails or ends with the actuator still pending. State changes, command callbacks and
 * the watchdog's end all ask WPF to re-query CanExecute, so buttons follow the actuator state.
 */
namespace StrawWeightPlugin.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Input;

    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.Command;

    using ELBELIA.Alta;
    using ELBELIA.Alta.Properties;
    using ELBELIA.Devices;
    using ELBELIA.Devices.Actuators;
    using ELBELIA.Devices.Commands;
    using ELBELIA.Devices.VCG;
    using ELBELIA.Devices.VCG.Commands;

    using Mvvm.Overlay.Notification;

    public partial class ActuatorControlsViewModel : ViewModelBase
    {
        #region Fields

        private readonly IApplicationServiceProvider _applicationServices;

        /// <summary>
        /// Holds only the actuators that passed the stopper filter in the constructor, so it lists
        /// exactly the subscriptions Cleanup must undo.
        /// </summary>
        private readonly List<ActuatorViewModel> _actuators;

        private readonly IPlotCollector _plotCollector;

        private ICommand _closeActuatorCmd;

        private ICommand _openActuatorCmd;

        #endregion Fields

        #region Constructors

        public ActuatorControlsViewModel(
            IPlotCollector plotCollector,
            IEnumerable<IActuator> actuators,
            IApplicationServiceProvider applicationServices)
        {
            _applicationServices = applicationServices;
            _plotCollector = plotCollector;
            _actuators = new List<ActuatorViewModel>();
            foreach (var actuator in actuators)
            {
                // Non-VCG actuators make the conditional access yield null, which never equals
                // LvActStopper, so they are kept; only VCG stoppers are skipped and never
                // subscribed.
                if ((actuator as IVCGActuator)?.ActuatorType == ActuatorType.LvActStopper)
                {
                    continue;
                }

                _actuators.Add(new ActuatorViewModel(actuator));
                actuator.StateChanged += OnStateChanged;
            }
        }

        #endregion Constructors

        #region Properties

        public IList<ActuatorViewModel> Actuators
        {
            get
            {
                return _actuators;
            }
        }

        public ICommand CloseActuatorCommand
        {
            get
            {
                // Built on first access and cached, so every binding gets the same command
                // instance.
                return _closeActuatorCmd
                       ?? (_closeActuatorCmd =
                               new RelayCommand<IActuator>(
                                   CloseActuator, 
                                   CanCloseActuator));
            }
        }

        public ICommand OpenActuatorCommand
        {
            get
            {
                return _openActuatorCmd
                       ?? (_openActuatorCmd =
                               new RelayCommand<IActuator>(
                                   OpenActuator, 
                                   CanOpenActuator));
            }
        }

        #endregion Properties

        #region Methods

        public override void Cleanup()
        {
            base.Cleanup();
            // Each entry here was subscribed in the constructor, so every removal matches an
            // earlier addition.
            foreach (var actuator in Actuators)
            {
                actuator.Actuator.StateChanged -= OnStateChanged;
                actuator.Cleanup();
            }
        }

        private void OnStateChanged(object sender, ActuatorStateChangedEventArgs e)
        {
            Invalidate();
        }

        private void Invalidate()
        {
            // StateChanged and command callbacks may fire off the UI thread, so the requery is
            // queued through BeginInvokeOnUI rather than called directly.
            Application.Current.BeginInvokeOnUI(CommandManager.InvalidateRequerySuggested);
        }

        /// <summary>
        /// Disabled while the plot collector is cycling, for stopper actuators, for a null
        /// parameter, or while an open or close is already pending.
        /// </summary>
        private bool CanCloseActuator(IActuator actuator)
        {
            if (_plotCollector != null && _plotCollector.IsCycling)
            {
                return false;
            }

            var vcgActuator = actuator as IVCGActuator;
            if (vcgActuator != null && vcgActuator.ActuatorType == ActuatorType.LvActStopper)
            {
                return false;
            }

            // False while actuator is null, for example when the command parameter is not bound yet.
            return actuator != null && !actuator.OpenPending && !actuator.ClosePending;
        }

        /// <summary>
        /// Uses the same conditions as CanCloseActuator, so both buttons enable and disable
        /// together.
        /// </summary>
        private bool CanOpenActuator(IActuator actuator)
        {
            if (_plotCollector != null && _plotCollector.IsCycling)
            {
                return false;
            }

            var vcgActuator = actuator as IVCGActuator;
            if (vcgActuator != null && vcgActuator.ActuatorType == ActuatorType.LvActStopper)
            {
                return false;
            }

            return actuator != null && !actuator.OpenPending && !actuator.ClosePending;
        }

        private void CloseActuator(IActuator actuator)
        {
            _plotCollector.Logger.InfoFormatted("Manual Close {0}", actuator.Name);
            // The callback only triggers a requery; failure handling relies on the returned
            // result, which is passed to the watchdog.
            var result = actuator.Close(OnActuatorClosed);
            StartCommandWatchdog(actuator, result);
        }

        /// <summary>
        /// Declared async void, so callers do not wait for it; the work after the await resumes on
        /// the calling context once the background wait ends.
        /// </summary>
        private async void StartCommandWatchdog(IActuator actuator, IDeviceCommandResult result)
        {
            await Task.Run(                           
                    () =>
                        {
                            // Blocks a thread-pool thread, not the UI, until the command handler
                            // reports a result.
                            var waitResult = CommandHandler.WaitOnResult(result, true, -1);
                            if (waitResult == CommandHandlerWaitResult.Succeeded && result.Exception == null)
                            {
                                // A successful result with a pending flag still set means the
                                // actuation never finished, so the flags are cleared and an error
                                // is shown.
                                if (actuator.ClosePending || actuator.OpenPending)
                                {
                                    // Open is checked first: if OpenPending and ClosePending are
                                    // both true, OpenVerb is reported; the unknown text is never
                                    // reached since one flag must be set to enter this branch.
                                    var verb = actuator.OpenPending ? actuator.OpenVerb : (actuator.ClosePending ? actuator.CloseVerb : "unknown");
                                    actuator.ResetPending();
                                    ToastNotification.SendError(
                                        string.Format(Resource.ActuatorControlsViewModel_StartCommandWatchdog_Pending_actuation___0___never_completed_on___1__, verb, actuator.Name),
                                        Resource.ActuatorControlsViewModel_StartCommandWatchdog_Actuator_Command_Failed);
                                }

                                Thread.Sleep(50);
                                return;
                            }

                            // Reached on any non-Succeeded result or on Succeeded with an exception;
                            // the reason shown is the exception message, else the wait result
                            // name.
                            _plotCollector.Logger.Warn($"Actuator command failed: {waitResult}", result.Exception);
                            // For example, a Succeeded result carrying an exception shows the
                            // exception message, while a result with no exception shows the wait
                            // result's name.
                            var reason = result.Exception?.Message ?? waitResult.ToString();
                            ToastNotification.SendError(
                                string.Format(Resource.ActuatorControlsViewModel_StartCommandWatchdog_Failed_to_actuate__0__ + "\n\n{1}", actuator.Name, reason),
                                Resource.ActuatorControlsViewModel_StartCommandWatchdog_Actuator_Command_Failed);
                            // Clearing the pending flags after the toast lets CanExecute allow a
                            // new command.
                            actuator.ResetPending();
                        });

            // Re-queries command state once the watchdog finishes, so buttons reflect any reset
            // pending flags.
            CommandManager.InvalidateRequerySuggested();
        }

        private void OnActuatorClosed(IDeviceCommandResult deviceCommandResult)
        {
            Invalidate();
        }

        private void OnActuatorOpened(IDeviceCommandResult deviceCommandResult)
        {
            Invalidate();
        }

        private void OpenActuator(IActuator actuator)
        {
            _plotCollector.Logger.InfoFormatted("Manual Open {0}", actuator.Name);
            var result = actuator.Open(OnActuatorOpened);
            StartCommandWatchdog(actuator, result);
        }

        #endregion Methods
    }
}
