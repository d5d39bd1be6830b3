/*
 * Supplies a VCG device's diagnostics screen with actuator views and a pair of buttons, tare and
 * glean-mode toggle. Views and buttons are built lazily on first read and cached in fields.
 * DestroyViews cleans them up and clears the fields, so the next read builds fresh ones. The glean
 * button follows the device's glean events to keep its label current. The tare button leaves glean
 * mode for the tare and restores it afterwards. Both run their blocking device calls through
 * Task.Run and use IsBusy to block repeat clicks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using ELBELIA.Alta;
using ELBELIA.Alta.Setup;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Devices;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Devices.VCG.InputOutputs.Feeders;
using ELBELIA.Plugins;
using ELBELIA.Plugins.Services;
using Mvvm.Overlay.Notification;

namespace StrawWeightPlugin
{
    public class GenericDiagnosticsProvider : CustomDiagnosticsProvider
    {
        #region Private Members

        /// <summary>
        /// The device every view and button acts on; its Device.DisplayName is also the fallback
        /// for DisplayName.
        /// </summary>
        private readonly IVCGDevice _vcgDevice;
        /// <summary>
        /// Optional caller-supplied name; when null, DisplayName uses the device's own name.
        /// </summary>
        private readonly string _displayName;

        /// <summary>
        /// Lazily built caches: null means not yet built or cleared by DestroyViews, and the
        /// matching property rebuilds it on next read.
        /// </summary>
        private IReadOnlyList<IconButtonViewModel> _buttons;
        private IReadOnlyList<IDiagnosticViewProvider> _customCategoryViews;
        private IReadOnlyDictionary<string, IList<DiagnosticViewProvider>> _customGroupViews;
        /// <summary>
        /// Also held in _buttons; kept separately so DestroyViews can reach them directly.
        /// </summary>
        private TareButton _tareButton;
        private GleanButton _gleanButton;
        private IApplicationSettingsProvider _applicationSettings;
        #endregion

        #region Construction

        public GenericDiagnosticsProvider(IVCGDevice device, string displayName = null)
            : base(device)
        {
            _vcgDevice = device;
            _displayName = displayName;
            TareDelay = 2000;
        }

        #endregion

        /// <summary>
        /// Built on the first read and reused until DestroyViews nulls the field.
        /// </summary>
        public override IReadOnlyList<IDiagnosticViewProvider> CustomCategoryViews => _customCategoryViews ?? (_customCategoryViews = CreateCategoryViews());

        public override IReadOnlyDictionary<string, IList<DiagnosticViewProvider>> CustomGroupViews => _customGroupViews ?? (_customGroupViews = CreateCustomGroupViews());

        public override IReadOnlyList<IconButtonViewModel> DiagnosticsButtons => _buttons ?? (_buttons = CreateButtons());

        public int TareDelay { get; set; }

        /// <summary>
        /// Cleans up every group view and every button, then nulls the caches so later reads of the
        /// view and button properties create new instances instead of returning cleaned-up ones.
        /// </summary>
        public override void DestroyViews()
        {
            _customCategoryViews = null;
            if (_customGroupViews != null)
            {
                foreach (var kvp in _customGroupViews)
                {
                    if (kvp.Value != null)
                    {
                        foreach (var view in kvp.Value)
                        {
                            view.Cleanup();
                        }
                    }
                }
            }
            _customGroupViews = null;
            if (_buttons != null)
            {
                foreach (var button in _buttons)
                {
                    button?.Cleanup();
                }
            }
            _tareButton?.Cleanup();
            _gleanButton?.Cleanup();
            _gleanButton = null;
            _buttons = null;
            _tareButton = null;
        }

        /// <summary>
        /// Falls back to null when no name was given and the device is not a Device.
        /// </summary>
        public override string DisplayName => _displayName ?? (_vcgDevice as Device)?.DisplayName;

        /// <summary>
        /// Resolved once on first use and cached.
        /// </summary>
        private IApplicationSettingsProvider ApplicationSettings => _applicationSettings ?? (_applicationSettings = ApplicationServices.GetService<IApplicationSettingsProvider>());

        /// <summary>
        /// Builds one actuator view per diagnostic category, holding the actuators whose Categories
        /// contain that category name. Categories with no such actuators get no entry. A category
        /// name seen twice would make Dictionary.Add throw.
        /// </summary>
        protected virtual IReadOnlyDictionary<string, IList<DiagnosticViewProvider>> CreateCustomGroupViews()
        {
            var customGroupViews = new Dictionary<string, IList<DiagnosticViewProvider>>();

            foreach (var cat in Diagnostics)
            {
                var groupViews = new List<DiagnosticViewProvider>();
                // Unlike CreateCategoryViews, this includes actuators whether or not they are
                // connected.
                var actuators = _vcgDevice.Actuators.Where(actuator => actuator.Categories.Contains(cat.CategoryName)).ToList();
                if (actuators.Count > 0)
                {
                    groupViews.Add(new ActuatorDiagnosticsViewProvider(ViewFactory, _vcgDevice, actuators, ApplicationServices));
                }

                if (groupViews.Count > 0)
                {
                    customGroupViews.Add(cat.CategoryName, groupViews);
                }
            }
            return customGroupViews;
        }

        /// <summary>
        /// Always returns one actuator view for the connected actuators. In developer mode, an
        /// H2GrainGage whose debug-streaming flag is set also gets a debug-streaming view. Every
        /// element of Actuators must be an ActuatorCommands, since Cast throws on enumeration
        /// otherwise.
        /// </summary>
        protected virtual IReadOnlyList<IDiagnosticViewProvider> CreateCategoryViews()
        {
            var views = new List<IDiagnosticViewProvider>
            {
                new ActuatorDiagnosticsViewProvider(ViewFactory, _vcgDevice,_vcgDevice.Actuators.Cast<ActuatorCommands>().Where(a => a.IsConnected), ApplicationServices)
            };

            if (ReservedApplicationSettings.GetDeveloperModeEnabled(ApplicationSettings))
            {
                if (_vcgDevice is H2GrainGage gg)
                {
                    // Read only when the list is built; a later change to the flag has no effect
                    // until DestroyViews forces a rebuild.
                    if (gg.Commands.Get<DiagnosticKernelCommand>().DebugStreamingEnable.Value)
                    {
                        views.Add(new DebugStreamingDiagnosticViewProvider(ViewFactory, gg.Commands.H2Diagnostics));
                    }
                }

            }
            return views;
        }

        /// <summary>
        /// Stores the two buttons in fields as well as the returned list, so DestroyViews can clean
        /// them up.
        /// </summary>
        protected virtual IReadOnlyList<IconButtonViewModel> CreateButtons()
        {
            _tareButton = new TareButton(_vcgDevice, ApplicationServices);
            _gleanButton = new GleanButton(_vcgDevice, ApplicationServices);
            return new List<IconButtonViewModel>
            {
                _tareButton,
                _gleanButton
            };
        }

        /// <summary>
        /// Toggles the device's glean mode; its label reads Exit Glean while the mode is active and
        /// Enter Glean otherwise.
        /// </summary>
        private class GleanButton : IconButtonViewModel
        {
            private readonly IVCGDevice _gg;
            private readonly IApplicationServiceProvider _applicationServices;

            public GleanButton(IVCGDevice hm800, IApplicationServiceProvider applicationServices)
            {
                _gg = hm800;
                _applicationServices = applicationServices;
                Command = new RelayCommand(ChangeGleanState, CanChangeGleanState);
                DisplayName = ELBELIA.Alta.Properties.Resource.___Enter_Glean__;
                // These subscriptions are removed in Cleanup; without that, the device keeps the
                // button referenced and keeps updating its label.
                _gg.GleanStarted += OnGleanStarted;
                _gg.GleanStopped += OnGleanStopped;
            }

            private void OnGleanStopped(object sender, EventArgs e)
            {
                Invalidate();
            }

            /// <summary>
            /// Sets the label from the device's current IsGleanModeActive, so it stays correct
            /// whichever side started or stopped glean mode.
            /// </summary>
            private void Invalidate()
            {
                if (_gg.IsGleanModeActive)
                {
                    DisplayName = ELBELIA.Alta.Properties.Resource.___Exit_Glean__;
                    return;
                }
                DisplayName = ELBELIA.Alta.Properties.Resource.___Enter_Glean__;
            }

            private void OnGleanStarted(object sender, EventArgs e)
            {
                Invalidate();
            }

            public override void Cleanup()
            {
                base.Cleanup();
                _gg.GleanStarted -= OnGleanStarted;
                _gg.GleanStopped -= OnGleanStopped;
            }

            /// <summary>
            /// Disables the button while a toggle is in flight, so a second click cannot start an
            /// overlapping enter or exit.
            /// </summary>
            private bool CanChangeGleanState()
            {
                if (IsBusy)
                {
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Enters glean mode if inactive, otherwise exits it. A failure is shown as an error
            /// toast and not rethrown. Either way, IsBusy is cleared and the label is reset from
            /// the device's actual state, so a failed call leaves the label matching the device.
            /// </summary>
            private async void ChangeGleanState()
            {
                IsBusy = true;
                if (!_gg.IsGleanModeActive)
                {
                    try
                    {
                        // Runs the blocking device call on a worker thread, so the calling thread
                        // is free while it runs.
                        await Task.Run(() =>
                        {
                            _gg.EnterGlean();
                        });
                    }
                    catch (Exception e)
                    {
                        ToastNotification.SendError(e.Message, ELBELIA.Alta.Properties.Resource.Failed_to_enter_glean_mode);
                    }
                }
                else
                {
                    try
                    {
                        await Task.Run(() =>
                        {
                            _gg.ExitGlean();
                        });
                    }
                    catch (Exception e)
                    {
                        ToastNotification.SendError(e.Message, ELBELIA.Alta.Properties.Resource.Failed_to_exit_glean_mode);
                    }
                }
                IsBusy = false;
                DisplayName = _gg.IsGleanModeActive ? ELBELIA.Alta.Properties.Resource.___Exit_Glean__ : ELBELIA.Alta.Properties.Resource.___Enter_Glean__;
                (Command as RelayCommand)?.RaiseCanExecuteChanged();
                _applicationServices.InvalidateCommandManager();
            }
        }

        /// <summary>
        /// Tares the device from the diagnostics screen; disabled while busy or while glean mode is
        /// active.
        /// </summary>
        private class TareButton : IconButtonViewModel
        {
            private readonly IApplicationServiceProvider _appServices;
            private readonly IVCGDevice _gg;

            public TareButton(IVCGDevice hm800, IApplicationServiceProvider appServices)
            {
                _gg = hm800;
                _appServices = appServices;
                Command = new RelayCommand(PerformTare, CanPerformTare);
                DisplayName = ELBELIA.Alta.Properties.Resource.Tare;
            }

            private bool CanPerformTare()
            {
                if (IsBusy || _gg.IsGleanModeActive)
                {
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Shows a wait overlay, turns diagnostics off for non-H2GrainGage devices, and leaves
            /// glean mode around the tare. After the worker task ends it re-enables diagnostics
            /// only if they were turned off here.
            /// </summary>
            private async void PerformTare()
            {
                _gg.Logger.Info("Diagnostics Tare button clicked. Performing Tare.");
                IsBusy = true;

                // Non-null means the device is an H2GrainGage; for those, diagnostics stay enabled
                // during the tare.
                var gateway = _gg as H2GrainGage;
                var diagnosticsDisabled = false;

                await Task.Run(() =>
                {
                    // Shown inside the worker task and hidden at its end. Because tare errors are
                    // caught inside, the hide runs whether or not the tare failed.
                    var pleaseWaitTaring = Mvvm.Overlay.ProgressOverlayMessage.Show(ELBELIA.Alta.Properties.Resource.Cal_TaringTransitionMessage, true);
                    if (_gg.IsDiagnosticsEnabled && gateway == null) 
                    {
                        _gg.DisableDiagnostics();
                        diagnosticsDisabled = true;
                    }
                    try
                    {
                        // Glean mode is exited only for the tare and then restored. If ExitGlean
                        // or Tare throws, EnterGlean is skipped and the device stays out of glean
                        // mode.
                        var wasEnabled = _gg.IsGleanModeActive;
                        if (wasEnabled) 
                        {
                            _gg.ExitGlean();
                        }
                        _gg.Tare();
                        if (wasEnabled)
                        {
                            _gg.EnterGlean();
                        }
                    }
                    catch (Exception e)
                    {
                        _gg.Logger.Error(e.Message, e);
                        UserNotification.SendError(e.Message, ELBELIA.Alta.Properties.Resource.CalibrationViewModel_Tare_Tare_Error);
                    }
                    pleaseWaitTaring.RequestHide(Mvvm.Overlay.OverlayMessageResult.Unspecified);
                });
                // Runs after the worker task completes; an InvalidOperationException here is
                // logged and swallowed, so IsBusy is still cleared.
                try
                {
                    // only enable diagnostics again if the tare switched them off
                    if (diagnosticsDisabled)
                    {
                        _gg.EnableDiagnostics();
                    }
                }
                catch (InvalidOperationException e)
                {
                    _gg.Logger.Error(e.Message, e);
                    _gg.Logger.Info("Workaround for collection enabled after performing tare.");
                }
                IsBusy = false;
                // Triggers a re-query of CanPerformTare now that IsBusy is false.
                _appServices.InvalidateCommandManager();
            }
        }
    }
}
