using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using ELBELIA.Alta.Map;
using ELBELIA.Devices;
using ELBELIA.Devices.Commands;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Firmware;
using ELBELIA.Devices.Properties;
using ELBELIA.Devices.Scripting;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Devices.VCG.DeviceProperties;
using Mvvm.Overlay.Notification;
using JS.Common.Units;
using Tpdo1Command = ELBELIA.Devices.VCG.Commands.Tpdo1Command;
using ELBELIA.Devices.VCG.VCG.Sdo;


namespace StrawWeight
{
    /// <summary>
    /// Straw weight device.
    /// </summary>
    public class StrawWeightDevice : VCGDevice, IPlotCollectorAttachment
    {
        /// <summary>
        /// Name of the scripts folder. Scripts in this folder will load in place of the Default named scripts
        /// </summary>
        public const string ScriptsFolderName = @"Scripts";

        private const string TareScriptName = "Tare.py";
        private const string InitializationScriptFileName = "Initialization.py";
        private const string CalibrationScriptName = "Calibration.py";
        private const string CollectionSetupFileName = "CollectionSetup.py";
        private const string GleanStartScriptName = "GleanStart.py";
        private const string GleanStopScriptName = "GleanStop.py";
        private const string PlotScriptName = "Plot.py";

        private Task _awaitPlotDataTask;
        private readonly Stopwatch _plotTimer = new Stopwatch();
        private readonly AutoResetEvent _cycleScriptCompleteEvent;
        private readonly AutoResetEvent _plotCompleteEvent;
        private string _defaultScriptsPath;
        private readonly string GenericDeviceSettingsFilename = "StrawWeightSettings.xml";
        private IHmCanModule _parentDevice;
        private VCGFirmwareInstaller _vcgFirmwareInstaller;
        private bool _evacLockEnabled;
        private bool _createdCommandProcessor;
        private bool _updatedGrainGageType;
        private bool _firmwareUpdateRequired;
        private ActuatorCommands _hopperGate;
        private ActuatorCommands _airDiverter;
        private ActuatorCommands _belt;
        public override string Version { get; } = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false).OfType<AssemblyFileVersionAttribute>().First().Version;
        private IPlotCollector _plotCollector;
        private bool _strawWeightIsProcessing;

        /// <summary>
        /// Initializes a new instance of the <see cref="StrawWeightDevice"/> class.
        /// </summary>
        /// <param name="configurationRoot">The device configuration root.</param>
        /// <param name="deviceRoot">The driver root.</param>
        /// <param name="loggerProvider">Optional logger provider</param>
        public StrawWeightDevice(
            string configurationRoot,
            string deviceRoot,
            IDeviceLoggerProvider loggerProvider = null)
            : base(configurationRoot, deviceRoot, new DeviceScriptRunner("StrawWeightDevice"), loggerProvider ?? DefaultLoggerProvider.Default, "StrawWeightDevice")
        {
            SupportsEmulation = false;

            VcgCommands = VcgDeviceCommands.CreateInstance(this, 56);
            VcgCommands.H2StateInfo.VCGPlotStart += OnVCGPlotStart;
            VcgCommands.H2StateInfo.VCGPlotComplete += OnVCGPlotComplete;
            VcgCommands.H2StateInfo.VCGCycleStart += OnVCGCycleStart;
            VcgCommands.H2StateInfo.VCGCycleComplete += OnVCGCycleComplete;
            VcgCommands.H2StateInfo.VCGSubCycleStart += OnVCGSubCycleStart;
            VcgCommands.H2StateInfo.VCGSubCycleComplete += OnVCGSubCycleComplete;
            VcgCommands.H2ControlCommands.MoistureDisable = true;
            VcgCommands.H2ControlCommands.TestWeightDisable = true;

            RaiseCommandInitializationComplete(this, EventArgs.Empty);
            DiagnosticModule = new DiagnosticModule(this);
            AddModule(DiagnosticModule);
            DspTiltSettingsModule = new DspTiltSettingsModule(this, 58);
            AddModule(DspTiltSettingsModule);
            DspModule = new VCGHardwareModule(this, "DSP Module 2", 56);
            AddModule(DspModule);
            _vcgFirmwareInstaller = new VCGFirmwareInstaller(this, H2GrainGage.FirmwareVersionRequirement) { SupportActuatorModules = false };
            _vcgFirmwareInstaller.AddSearchPath(Path.Combine(DeviceRoot, @"..\..\Devices\HM800\Firmware\v7"));

            RepetitiveWeightSupported = false;

            RegisterProperties();
            CollectionMode = CollectionMode.Manual;
            ConfigureScriptEngine();
            _cycleScriptCompleteEvent = new AutoResetEvent(false);
            _plotCompleteEvent = new AutoResetEvent(false);
            LoadSettingsFromDisk();

            _hopperGate = VcgCommands.ActuatorCommands.Commands.FirstOrDefault(act => act.AbsoluteActuatorNumber == 3);
            if (_hopperGate != null)
            {
                _hopperGate.DisplayName = "Hopper";
                _hopperGate.CloseVerb = "Open";
                _hopperGate.OpenVerb = "Close";
                _hopperGate.InvalidateConnected(true);
            }

            _airDiverter = VcgCommands.ActuatorCommands.Commands.FirstOrDefault(act => act.AbsoluteActuatorNumber == 1);
            if (_airDiverter != null)
            {
                _airDiverter.DisplayName = "Air";
                _airDiverter.CloseVerb = "Off";
                _airDiverter.OpenVerb = "On";
                _airDiverter.InvalidateConnected(true);
            }

            _belt = VcgCommands.ActuatorCommands.Commands.FirstOrDefault(act => act.AbsoluteActuatorNumber == 2);
            if (_belt != null)
            {
                _belt.DisplayName = "Belt";
                _belt.CloseVerb = "On";
                _belt.OpenVerb = "Off";
                _belt.InvalidateConnected(true);
            }

            var relay2 = VcgCommands.ActuatorCommands.Commands.FirstOrDefault(act => act.AbsoluteActuatorNumber == 4);
            if (relay2 != null)
            {
                relay2.DisplayName = relay2.Name;
                relay2.InvalidateConnected(true);
            }

            var relay3 = VcgCommands.ActuatorCommands.Commands.FirstOrDefault(act => act.AbsoluteActuatorNumber == 5);
            if (relay3 != null)
            {
                relay3.DisplayName = relay3.Name;
                relay3.InvalidateConnected(true);
            }

            var relay4 = VcgCommands.ActuatorCommands.Commands.FirstOrDefault(act => act.AbsoluteActuatorNumber == 6);
            if (relay4 != null)
            {
                relay4.DisplayName = relay4.Name;
                relay4.InvalidateConnected(true);
            }

            VcgCommands.WeightSensor.LoadCellCount.Advanced = false;
        }

        /// <summary>
        /// Indicates if the device is processing something
        /// </summary>
        public bool IsProcessing => _strawWeightIsProcessing;

        /// <summary>
        /// current scripts path
        /// </summary>
        public string ScriptsPath { get; private set; }

        /// <summary>
        /// Cycle count down timer not supported 
        /// </summary>
        public override bool SupportsCountdown => false;

        /// <summary>
        /// Indicates if the straw weigh supports the manual cycle
        /// </summary>
        public override bool IsManualCycleAllowed => false;

        /// <summary>
        /// Straw weigh
        /// </summary>
        public override int TotalObservers => 1;

        /// <summary>
        /// Gets the settings filepath.
        /// </summary>
        public override string SettingsFilepath => Path.Combine(SettingsRoot, GenericDeviceSettingsFilename);

        /// <summary>
        /// Gets the temporary settings filepath.
        /// </summary>
        public override string TempSettingsFilepath => Path.Combine(SettingsRoot, GenericDeviceSettingsFilename + ".sdw");

        /// <summary>
        /// The time in milliseconds to wait before executing the cycle command. Can be used to line up the straw weigh with a flags etc.
        /// </summary>
        public DeviceSetting<int> CycleStartDelay { get; set; }

        /// <summary>
        /// Flag that is set to enable grain exchange when the attached device becomes enabled
        /// </summary>
        public bool EnableOnAttach { get; set; }

        /// <summary>Gets the plot collector the straw weight is attached to.</summary>
        public IPlotCollector AttachedParent => _plotCollector;

        /// <summary>Handles when the user presses a key. </summary>
        /// <param name="key">The key.</param>
        /// <param name="modifierKeys">The modifier keys.</param>
        public void HandleKeyPress(Key key, ModifierKeys modifierKeys)
        {
        }

        /// <inheritdoc />
        public override string Name => "Straw Weight Device";

        /// <summary>
        /// Gets or sets the data position.
        /// </summary>
        public DataPosition DataPosition { get; set; }

        /// <summary>
        /// Gets or sets the identifiers.
        /// </summary>
        public IdentifierConfiguration Identifiers { get; set; }

        #region IPlotCollector Members

        /// <summary>
        /// Sets up the device for collection unless it runs in emulator mode.
        /// </summary>
        public override void SetupForCollect()
        {
            Logger.Debug("StrawWeight Setup For collect called.");
            if (EnableEmulator)
            {
                Logger.Warn("Skipping setup for collect in emulator mode");
                return;
            }

            base.SetupForCollect();
        }

        /// <summary>
        /// Attach the straw weight to an existing collector device
        /// </summary>
        /// <param name="collector">the collector</param>
        /// <exception cref="System.ArgumentNullException">collector</exception>
        public void AttachToCollector(IPlotCollector collector)
        {
            Logger.Info("Attaching straw weigh to plot collector");
            _plotCollector = collector;

            if (collector is IHmCanModule parentDevice)
            {
                _parentDevice = parentDevice;

                if (parentDevice is VCGDevice vcgDevice)
                {
                    CommandProcessor = vcgDevice.GetVCGCommandProcessor();
                }
                else
                {
                    CommandProcessor = GetVCGCommandProcessor();
                    _createdCommandProcessor = true;
                }
            }

            ReservedTraits.TranslateDeviceProperty += WhenTraitTranslationOccurs;
            VcgCommands.H2StateInfo.TareCheckComplete += WhenTareCheckCompletes;

            if (collector.EnableEmulator)
            {
                Logger.Warn("Since the attached device is emulated, the straw weigh will connect in emulator mode");
                EnableEmulator = true;
            }

            if (!EnableOnAttach || EnableEmulator)
            {
                return;
            }

            if (DeviceEnable() == false)
            {
                Logger.Error("Enabling delay device failed.");
                return;
            }

            if (SkipSettingsRefresh == false)
            {
                Logger.Debug("Straw Weight Refreshing settings.");
                RefreshSettings();
            }
            else
            {
                Logger.Info("Straw weight skipping settings refresh.");
            }

            OverrideSettings();
            InvalidateShadowSettings();

            VcgCommands.H2StateInfo.EvacConfirmationRequested += EvacLockMessageConfirmation;

            collector.CollectionEnabledChanged += WhenAttachedParentCollectionEnableChanged;
        }

        private void WhenTareCheckCompletes(object sender, EventArgs e)
        {
            OnTareCheckComplete();
        }

        private void EvacLockMessageConfirmation(object sender, Tpdo1Command.ConfirmEventArgs e)
        {
            e.Handled = _evacLockEnabled;
        }

        /// <summary>
        /// Detach the straw weight from the currently attached collector device
        /// </summary>
        /// <param name="collector">the collector</param>
        /// <exception cref="System.ArgumentNullException">collector</exception>
        public void DetachFromCollector(IPlotCollector collector)
        {
            if (collector != null)
            {
                collector.CollectionEnabledChanged -= WhenAttachedParentCollectionEnableChanged;
            }

            ReservedTraits.TranslateDeviceProperty -= WhenTraitTranslationOccurs;
            VcgCommands.H2StateInfo.EvacConfirmationRequested -= EvacLockMessageConfirmation;
            VcgCommands.H2StateInfo.TareCheckComplete -= WhenTareCheckCompletes;

            if (_createdCommandProcessor && _firmwareUpdateRequired == false)
            {
                _createdCommandProcessor = false;
                CommandProcessor?.Dispose();
                CommandProcessor = null;
            }

            _parentDevice = null;
        }

        /// <summary>
        /// No-op, do not use
        /// </summary>
        /// <param name="observer">the observer</param>
        /// <param name="cycle">the cycle</param>
        /// <param name="completedCycles">the completed cycles</param>
        /// <param name="flush">the flush</param>
        public void CompleteCycle(int observer, int cycle, int completedCycles, bool flush)
        {
        }

        /// <summary>
        /// No-op, do not use
        /// </summary>
        /// <param name="observer">the observer</param>
        /// <param name="currentCycle">the current cycle</param>
        /// <param name="completedCycles">the completed cycles</param>
        public void CompletePlot(int observer, int currentCycle, int completedCycles)
        {
        }

        /// <summary>
        /// Handles a cycle request. Performs one full cycle sequence.
        /// </summary>
        public void HandleEnterPress()
        {
            if (IsGleanModeActive)
            {
                Logger.Warn("Ignoring enter press on straw weight because glean mode is active");
                return;
            }

            bool displayWarning = false;
            // A second request blocks the calling thread here, polling every 200 ms, until
            // OnVCGPlotComplete clears _strawWeightIsProcessing. The toast is shown only once per
            // wait.
            while (_strawWeightIsProcessing)
            {
                if (!displayWarning)
                {
                    ToastNotification.Send("Straw Weight currently processing, so this cycle request will continue after the current cycle completes.", "Cycle Request Postponed", NotificationSeverity.Warning);
                    displayWarning = true;
                }
                Thread.Sleep(200);
            }

            if (CollectionEnabled && !IsCycling)
            {
                // The flag is raised before Task.Run, so a second press that arrives before the
                // task starts waits in the loop above.
                _strawWeightIsProcessing = true;
                Task.Run(async () =>
                {
                    try
                    {
                        // The delay comes from CycleStartDelay, which is held to 0..20000 ms. For
                        // example, 3000 delays the cycle by three seconds before the plot number
                        // advances.
                        if (CycleStartDelay.Value > 0)
                        {
                            Logger.Error($"Awaiting cycle start delay {CycleStartDelay.Value}");
                            await Task.Delay(CycleStartDelay.Value);
                        }
                        CurrentPlot = CurrentPlot + 1;

                        // While this flag is true, EvacLockMessageConfirmation marks every evacuation
                        // confirmation request as handled. The flag is set before the lock is sent so
                        // no request slips through in between.
                        _evacLockEnabled = true;
                        Logger.Debug("Locking evac");
                        VcgCommands.H2ControlCommands.Lock(CycleLock.NoEvacDuringCycle);
                        Cycle();
                        Logger.Debug("Awaiting cycle script completion");
                        // OnPlotCompleted signals this event while the evac lock flag is set.
                        _cycleScriptCompleteEvent.WaitOne();
                        // The air diverter's Open verb is shown as "On". The diverter is switched on
                        // after the cycle script finishes and before evacuation is unlocked.
                        _airDiverter?.Open();
                    }
                    catch (Exception e)
                    {
                        // No plot completes after a failed cycle, so the busy flag is cleared here.
                        Logger.Error(e.Message, e);
                        _strawWeightIsProcessing = false;
                    }
                    finally
                    {
                        Logger.Debug("Removing evac lock");
                        VcgCommands.H2ControlCommands.Lock(CycleLock.None);
                        _evacLockEnabled = false;
                    }
                });
            }
        }

        /// <summary>
        /// No-op, do not use
        /// </summary>
        /// <param name="observer">the observer.</param>
        /// <param name="cycle">the cycle.</param>
        /// <param name="completedCycles">the completed cycles.</param>
        /// <param name="flush">the flush.</param>
        public void PostCycleHook(int observer, int cycle, int completedCycles, bool flush)
        {
        }

        /// <summary>
        /// Waits for the plot to complete unless glean mode is active.
        /// </summary>
        /// <param name="observer">the observer.</param>
        /// <param name="currentCycle">the current cycle.</param>
        /// <param name="completedCycles">the completed cycles.</param>
        public void PostPlotHook(int observer, int currentCycle, int completedCycles)
        {
            if (IsGleanModeActive)
            {
                return;
            }

            // OnVCGPlotComplete sets this event only when EnableOnAttach is true. Otherwise the
            // collector's plot hook blocks here.
            _plotCompleteEvent.WaitOne();
        }

        /// <summary>
        ///  Checks if the specified cycle can proceed.
        ///  Cycle state is irrelevant for straw weigh
        /// </summary>
        protected override bool CanProceed(int observer, int currentCycle, int cycleCount, bool flush)
        {
            // Always false, so the base cycle logic never advances on its own. Cycles are driven
            // only through HandleEnterPress and the VCG events.
            return false;
        }

        /// <summary>
        /// No-op, do not use
        /// </summary>
        /// <param name="observer">the observer</param>
        /// <param name="scriptType">the script type</param>
        /// <param name="scriptStatus">the script status</param>
        /// <param name="errorCode">the error code</param>
        /// <param name="exception">the exception</param>
        public void PostScriptHook(int observer, CycleScriptType scriptType, DeviceScriptStatus scriptStatus, int errorCode, Exception exception)
        {
        }

        /// <summary>
        /// No-op, do not use
        /// </summary>
        /// <param name="observer">the observer</param>
        /// <param name="cycle">the cycle</param>
        /// <param name="completedCycles">the completed cycles</param>
        /// <param name="flush">the flush</param>
        public void PreCycleHook(int observer, int cycle, int completedCycles, bool flush)
        {
        }

        /// <summary>
        /// Resets the measurement aggregation for the observer.
        /// </summary>
        /// <param name="observer">the observer</param>
        /// <param name="currentCycle">the current cycle</param>
        /// <param name="cyclesCompleted">the cycles completed</param>
        public void PrePlotHook(int observer, int currentCycle, int cyclesCompleted)
        {
            GrainMeasurementAggregator.Reset(observer);
        }

        /// <summary>
        /// No-op, do not use
        /// </summary>
        /// <param name="observer">the observer</param>
        /// <param name="scriptType">the script type</param>
        public void PreScriptHook(int observer, CycleScriptType scriptType)
        {
        }

        #endregion IPlotCollector Members

        /// <summary>
        /// Enables grain gage diagnostics.
        /// </summary>
        public override void EnableDiagnostics()
        {
            VcgCommands.H2ControlCommands.DiagnosticsDisable = false;
            base.EnableDiagnostics();
        }

        /// <summary>
        /// Disables grain gage diagnostics.
        /// </summary>
        public override void DisableDiagnostics()
        {
            VcgCommands.H2ControlCommands.DiagnosticsDisable = true;
            if (IsGleanModeActive)
            {
                Logger.Info("Exiting glean upon exting diagnostics");
                ExitGlean();
            }
            base.DisableDiagnostics();
        }

        private void OnVCGSubCycleComplete(object sender, VCGCycleEventArgs e)
        {
        }

        private void OnVCGSubCycleStart(object sender, VCGCycleEventArgs e)
        {
        }

        private void OnVCGCycleComplete(object sender, VCGCycleEventArgs e)
        {
            GrainMeasurementAggregator.AddCycleData(CycleTime, CurrentCycle, e.Observer,
                Convert.ToInt32(CycleTimer.Elapsed.TotalMilliseconds));
        }

        private void OnVCGCycleStart(object sender, VCGCycleEventArgs e)
        {
            Logger.Info($"{Name} Starting cycle {CurrentCycle} on observer {e.Observer} plot {CurrentPlot} flush: {e.IsFlush}");
        }

        private void OnVCGPlotComplete(object sender, VCGCycleEventArgs e)
        {
            int observer = e.Observer;
            if (_awaitPlotDataTask == null)
            {
                Logger.Error($"{Name} Plot data task does not exist when plot completed");
            }
            else
            {
                if (!_awaitPlotDataTask.IsCompleted)
                {
                    Logger.Warn($"{Name} Waiting for plot data to be received but VCG plot has completed.");
                }

                // This blocks the event thread until the weight reading for this plot arrives, so
                // the plot data below is recorded after the weight.
                _awaitPlotDataTask.Wait();
            }

            _plotTimer.Stop();
            Logger.Info($"{Name} Plot completed on cycle {CurrentCycle} observer: {observer} after {_plotTimer.ElapsedMilliseconds} ms");
            // The plot time is the span from OnVCGPlotStart's Restart to the Stop above. For
            // example, 4200 ms elapsed gives a CycleTime of 4200.
            GrainMeasurementAggregator.AddPlotData(CycleTime, GrainMeasurementAggregator.CurrentPlot, CurrentObserver, Convert.ToInt32(_plotTimer.Elapsed.TotalMilliseconds));
            IsFlush = false;

            if (EnableOnAttach)
            {
                _plotCompleteEvent.Set();
            }

            // This clears the busy flag, which releases any HandleEnterPress call waiting in its
            // polling loop.
            _strawWeightIsProcessing = false;
        }

        private void OnVCGPlotStart(object sender, VCGCycleEventArgs e)
        {
            var observer = e.Observer;

            // When attached, or during a cycle request, HandleEnterPress has already incremented
            // CurrentPlot. Incrementing here as well would skip a plot number.
            if (!EnableOnAttach && !_evacLockEnabled) // if attached, it happens automatically on cycle complete
            {
                CurrentPlot++;
            }

            _plotTimer.Restart();
            GrainMeasurementAggregator.Reset(observer);
            Logger.Debug($"{Name} VCG plot {CurrentPlot} cycle: {CurrentCycle} observer: {observer}");
            // The task is keyed to the plot number just set. OnVCGPlotComplete waits on it before
            // recording plot data.
            _awaitPlotDataTask = AwaitDataReceivedAsync(GrainGageDataType.Weight, CurrentPlot);
        }

        private void WhenTraitTranslationOccurs(object sender, DevicePropertyTranslationEventArgs e)
        {
            if (e.Handled)
            {
                return;
            }

            // Translated properties get an "SW " prefix, so straw values are kept apart from the
            // parent collector's properties of the same name.
            string prefix = "SW";

            //Init all properties
            foreach (IDataSourceProperty ds in DataSources)
            {
                //Check if the DataSource translate
                if (ds.Equals(e.DeviceProperty))
                {
                    // Only the first match is handled. An event already handled by another device
                    // is left alone.
                    e.Handled = true;
                    e.DisplayName = $"{prefix} {ds.DisplayName}";
                    e.Name = $"{prefix} {ds.Name}";

                    Logger.DebugFormatted(
                    $"Translating '{ds.Name}' to '{e.Name}'");

                    return;
                }

                //Check all its dependencies to see if they translate
                if (ds.Dependencies != null)
                {
                    foreach (IDeviceProperty dependency in ds.Dependencies)
                    {
                        if (dependency.Equals(e.DeviceProperty))
                        {
                            e.Handled = true;
                            e.DisplayName = $"{prefix} {dependency.DisplayName}";
                            e.Name = $"{prefix} {dependency.Name}";

                            Logger.DebugFormatted(
               $"Translating datasource dependency '{dependency.Name}' to '{e.Name}'");

                            return;
                        }
                    }
                }
            }
        }

        /// <exclude />
        protected override void OnPlotCompleted(int observer, int currentCycle)
        {
            base.OnPlotCompleted(observer, currentCycle);
            // A cycle request holds the evac lock flag while it waits on this event.
            if (EnableOnAttach || _evacLockEnabled)
            {
                _cycleScriptCompleteEvent.Set();
            }
        }

        /// <summary>
        /// Overrides the settings.
        /// </summary>
        protected override void OverrideSettings()
        {
            base.OverrideSettings();

            //Spacing effects straw setup so we are setting a minimum to 100.
            if (VcgCommands.WeightSensor.EvacuationDelay.Value < 100)
            {
                var validator = VcgCommands.WeightSensor.EvacuationDelay.Validator as NumericPropertyValueValidator;

                int min = Math.Max(100, validator?.MinimumValue ?? 100);

                if (VcgCommands.WeightSensor.EvacuationDelay.Value < min)
                {
                    VcgCommands.WeightSensor.EvacuationDelay.SetValue(min);
                }
            }

            // Settings are saved on every call, even when nothing was changed.
            SaveSettings();
        }

        private void RegisterProperties()
        {
            RegisterProperty(Weight).AsDataSource();

            CycleTime = RegisterProperty(ComponentContainer.CreateProperty<int>("CycleTime", new DevicePropertyMetadata(nameof(CycleTime)),
                new DevicePropertyValueMetadata(new NumericPropertyValueValidator(0, Int32.MaxValue), new NumericValueFormatter(),
                    new DevicePropertyUnits(Unit.Milliseconds))));
            // CycleTime is recorded as a dependency of Weight, so it is translated and reported
            // together with Weight.
            CycleTime.AsDependency(Weight);

            CycleStartDelay = RegisterSetting<int>(nameof(CycleStartDelay), "Start Delay", "The time in milliseconds to wait before the straw weight cycle is executed. default: 0", VCGPropertyGroups.SystemSettings, null, null, false,
                new NumericPropertyValueValidator(0, 20000) { IncrementSize = 1000 }, new NumericValueFormatter(), new DevicePropertyUnits(Unit.Milliseconds));
        }

        /// <summary>
        /// Disables the device.
        /// </summary>
        protected override void DisableDevice()
        {
            Logger.InfoFormatted("Disabling {0}", DisplayName);
            //put the Device in a disabled state
            // Use this method to do any state cleanup that is required when a device is disabled
            VcgCommands.Heartbeat.SuppressHeartbeatTimeout = true;
            if (CollectionEnabled)
            {
                Logger.DebugFormatted("Disabling collection mode");
                VcgCommands.H2ControlCommands.ExitHarvestMode();
            }

            // When attached, the parent collector owns the shared connection, so base disabling is
            // skipped.
            if (!EnableOnAttach)
            {
                base.DisableDevice();
            }

            foreach (VCGCommand cmd in CommandRegistry)
            {
                cmd.Reset();
            }

            RemoveActuatorModules();

            VcgCommands.Heartbeat.SuppressHeartbeatTimeout = false;
            // A processor taken from the parent is never disposed here, only dropped. While a
            // firmware update is required, the processor is kept so the update can still use it.
            if (_createdCommandProcessor && !_firmwareUpdateRequired)
            {
                CommandProcessor?.Dispose();
            }

            if (!_firmwareUpdateRequired)
            {
                CommandProcessor = null;
            }
        }

        /// <summary>
        /// Gets the firmware installer for the specified device module.
        /// </summary>
        /// <param name="module">module
        /// specifies the DSP.</param>
        /// <returns>the firmware installer.</returns>
        protected override FirmwareInstaller GetFirmwareInstaller(IVCGModule module)
        {
            return _vcgFirmwareInstaller;
        }

        /// <summary>
        /// Enables the device.
        /// </summary>
        protected override bool EnableDevice()
        {
            LoadSettingsFromDisk();
            NotifyResults(LoadScripts());

            if (_firmwareUpdateRequired)
            {
                SkipSettingsRefresh = true;
            }

            // When attached, DeviceEnable already runs from AttachToCollector, so it is not
            // repeated here.
            return EnableOnAttach || DeviceEnable();
        }

        private void ConfigureScriptEngine()
        {
            // The header lines run before each script. The names "h2", "actuate" and "tare" all
            // refer to the same H2Control object.
            ScriptRunner.LoadAssembly(typeof(VCGDevice).Assembly);
            ScriptRunner.Header.Add("from sys import exit");
            ScriptRunner.Header.Add("from scriptutil import *");
            ScriptRunner.Header.Add("from vcg import *");
            ScriptRunner.Header.Add("h2 = H2Control.Get(device,logger, \"StrawWeight\")");
            ScriptRunner.Header.Add("actuate = h2");
            ScriptRunner.Header.Add("tare = h2");
        }

        private List<ScriptValidationItem> LoadScripts()
        {
            _defaultScriptsPath = Path.Combine(DeviceRoot, ScriptsFolderName);
            ScriptsPath = Path.Combine(ConfigurationRoot, ScriptsFolderName);

            ScriptHelper scriptHelper = new ScriptHelper(new ScriptFilesValidator(), Logger);
            ScriptValidationResult validationResult = default(ScriptValidationResult);
            var validationItems = new List<ScriptValidationItem>();

            // The same validationResult is reused by ref for each script, so each check reads the
            // value from the call just before it.
            ScriptRunner.LoadCycleScriptFromFile(CycleScriptType.Plot, 1, scriptHelper.GetScriptPath(PlotScriptName, ScriptsPath, _defaultScriptsPath, false, ref validationResult));
            if (validationResult != ScriptValidationResult.Valid)
            {
                validationItems.Add(new ScriptValidationItem(PlotScriptName, ScriptsPath, validationResult));
            }

            ScriptRunner.LoadDeviceScriptFromFile(DeviceScriptType.Initialization, scriptHelper.GetScriptPath(InitializationScriptFileName, ScriptsPath, _defaultScriptsPath, false, ref validationResult));
            if (validationResult != ScriptValidationResult.Valid)
            {
                validationItems.Add(new ScriptValidationItem(InitializationScriptFileName, ScriptsPath, validationResult));
            }

            ScriptRunner.LoadDeviceScriptFromFile(DeviceScriptType.CollectionSetup, scriptHelper.GetScriptPath(CollectionSetupFileName, ScriptsPath, _defaultScriptsPath, false, ref validationResult));
            if (validationResult != ScriptValidationResult.Valid)
            {
                validationItems.Add(new ScriptValidationItem(CollectionSetupFileName, ScriptsPath, validationResult));
            }
            ScriptRunner.LoadDeviceScriptFromFile(DeviceScriptType.TareCheck, scriptHelper.GetScriptPath(TareScriptName, ScriptsPath, _defaultScriptsPath, false, ref validationResult));
            if (validationResult != ScriptValidationResult.Valid)
            {
                validationItems.Add(new ScriptValidationItem(TareScriptName, ScriptsPath, validationResult));
            }

            // Glean scripts are optional. A missing file is only logged and is not added to the
            // validation items.
            string startGlean = scriptHelper.GetScriptPath(GleanStartScriptName, ScriptsPath, _defaultScriptsPath, false, ref validationResult);
            string stopGlean = scriptHelper.GetScriptPath(GleanStopScriptName, ScriptsPath, _defaultScriptsPath, false, ref validationResult);

            if (startGlean != null && File.Exists(startGlean))
            {
                ScriptRunner.LoadDeviceScriptFromFile(DeviceScriptType.StartGlean, startGlean);
            }
            else
            {
                Logger.DebugFormatted("No start glean script found for {0}", DisplayName);
            }

            if (stopGlean != null && File.Exists(stopGlean))
            {
                ScriptRunner.LoadDeviceScriptFromFile(DeviceScriptType.StopGlean, stopGlean);
            }
            else
            {
                Logger.DebugFormatted("No stop glean script found for {0}", DisplayName);
            }

            return validationItems;
        }

        private bool DeviceEnable()
        {
            try
            {
                // Cached firmware versions are invalidated so validation reads fresh versions from
                // the modules.
                foreach (VCGHardwareModule module in GetHardwareModules().Cast<VCGHardwareModule>())
                {
                    module.FirmwareInfo.InvalidateVersion();
                }

                //set enabling to behave like DeviceEnable() method
                IsEnabling = true;

                var sw = Stopwatch.StartNew();
                Logger.Info($"Enabling {Name} - {GrainGageType}");

                VcgCommands.Heartbeat.SuppressHeartbeatTimeout = true;
                //Keep these two separate in case the command processor is not created yet.
                if (CommandProcessor != null)
                {
                    Logger.Debug("Activating commands through existing Command Processor.");
                    CommandProcessor.ActivateCommands(CommandRegistry);
                    if (_createdCommandProcessor)
                    {
                        CommandProcessor.Enable();
                    }
                }
                else
                {
                    // Native enable device if there is no collector to handle commands
                    Logger.Debug("Activating as a native device.");
                    base.EnableDevice();
                }

                //Validate the physical connections
                if (SkipModuleValidation == false)
                {
                    if (!ValidateModulesAndGrainGageType())
                    {
                        return false;
                    }
                }
                else
                {
                    Logger.Warn("Skipping module validation");
                }

                Logger.Debug($"Initializing as {GrainGageType}");
                Initialize();
                Logger.Info($"Enabled {Name} in {sw.ElapsedMilliseconds} ms");
            }
            finally
            {
                IsEnabling = false;
                VcgCommands.Heartbeat.SuppressHeartbeatTimeout = false;
            }

            // CommandProcessor can be null here if base.EnableDevice did not set one.
            return CommandProcessor.IsEnabled;
        }

        /// <summary>
        /// Validates the firmware versions for the connected node.  Throws an exception if the versions are not valid.
        /// </summary>
        protected override void ValidateFirmwareVersions()
        {
            try
            {
                foreach (IFirmwareInstaller installer in FirmwareInstallers)
                {
                    // Any installer that needs an update aborts enabling. _firmwareUpdateRequired
                    // then keeps the command processor alive through disable and detach.
                    installer.ValidateFirmwareVersionRequirement(new List<IDeviceModule>(), 2000);
                }

                _firmwareUpdateRequired = false;
            }
            catch (FirmwareUpdateRequiredException e)
            {
                Logger.Warn(e.Message);
                _firmwareUpdateRequired = true;
                throw new DeviceEnableException(e.Message, e);
            }
        }

        private bool ValidateModulesAndGrainGageType()
        {
            ValidateModules();

            Logger.Debug("Straw Weight Refreshing settings system type setting");
            ReadGrainGageTypeSdo();

            if (_plotCollector is VCGDevice vcgDevice)
            {
                // Only single-hopper parents are supported. Disable runs on a background task
                // after a 250 ms sleep so the blocking warning can close first.
                if (vcgDevice.VcgCommands.SystemSettings.GrainGageType.Value == GrainGageType.Twin || vcgDevice.VcgCommands.SystemSettings.GrainGageType.Value == GrainGageType.Triple)
                {
                    BlockingUserNotification.SendWarning("Straw Weight not compatible with a Twin or Triple GrainGage type. Please use any of the single hopper GrainGage configurations", "Invalid GrainGage Type",
                            UserNotificationAction.NoOp(Resource.Close));
                    Task.Run(() =>
                    {
                        //Give the UI time to close
                        Thread.Sleep(250);
                        Disable(true);
                        Logger.Debug("Disabling Straw Weight device because GrainGage is a Twin or Tripple");
                    });
                    IsEnabling = false;
                    VcgCommands.Heartbeat.SuppressHeartbeatTimeout = false;
                    return false;
                }
            }

            if (GrainGageType == GrainGageType.StrawWeigher)
            {
                return true;
            }

            // This blocks until the user answers. Choosing Yes sets _updatedGrainGageType, and
            // enabling then returns false so the device comes up again with the new type.
            RequestUserSwitchDevice();

            if (!_updatedGrainGageType)
            {
                return true;
            }

            IsEnabling = false;
            VcgCommands.Heartbeat.SuppressHeartbeatTimeout = false;
            return false;
        }

        private void RequestUserSwitchDevice()
        {
            BlockingUserNotification.SendWarning("Connected Device module not set to Straw weight GrainGage type. Would you like to change the device to a Straw weight device?", "Invalid GrainGage Type",
                    UserNotificationAction.ForAction(UpdateGrainGageTypeForStrawWeigh, Resource.Yes),
                    UserNotificationAction.NoOp(Resource.No)).Wait();
        }

        private void ReadGrainGageTypeSdo()
        {
            DeviceCommandResult readGgTypeSdoResult = VcgCommands.SystemSettings.GrainGageType.Read();

            if (CommandHandler.Wait(readGgTypeSdoResult, true, 5000) !=
                CommandHandlerWaitResult.Succeeded)
            {
                Logger.Error(
                    $"unable to Coerce module to Straw weight device. Ex:{readGgTypeSdoResult.Exception}");
            }
        }

        private void UpdateGrainGageTypeForStrawWeigh()
        {
            Task.Run(() =>
            {
                // The store runs in the background with a 5 s wait, so the flag below is set
                // before the write is confirmed.
                VcgCommands.SystemSettings.GrainGageType.SetValue(GrainGageType.StrawWeigher);
                var sdoResult = VcgCommands.SystemSettings.GrainGageType.StorePropertyValue();

                if (CommandHandler.Wait(sdoResult, true, 5000) != CommandHandlerWaitResult.Succeeded)
                {
                    Logger.Error(
                        $"unable to Coerce module to Straw weight device. Ex:{sdoResult.Exception}");
                }
            });
            _updatedGrainGageType = true;
        }

        private void Initialize()
        {
            if (!SkipInitialization)
            {
                InitializeVCG();
            }
            else
            {
                Logger.Warn("Skipping initialization");
            }
        }

        /// <summary>
        /// Configures the type of the grain gage.
        /// </summary>
        protected override string ConfigureGrainGageType()
        {
            return string.Empty;
        }

        /// <summary>
        /// This is needed to pass the correct reference to the CommandProcessor when creating commands
        /// </summary>
        protected override ICanPort GetCanPort()
        {
            // Commands must use the parent's CAN port when attached, because both devices share
            // one bus.
            if (_parentDevice != null)
            {
                return _parentDevice.CanPort;
            }
            else
            {
                return base.GetCanPort();
            }
        }

        private void WhenAttachedParentCollectionEnableChanged(object sender, CollectionEnabledChangedArgs e)
        {
            if (e.NewValue == true)
            {
                Logger.Debug("Straw weight Collection Enabled. StartCollection");
                StartCollection();
            }
            else
            {
                Logger.Debug("Straw weight Collection Disabled. StopCollection");
                StopCollection();
            }
        }

        /// <summary>
        /// Cycles the dispensers in the specified collectionMode.
        /// </summary>
        /// <param name="collectionMode">The collection mode.</param>
        protected override void Cycle(CollectionMode collectionMode)
        {
            if (IsGleanModeActive)
            {
                Logger.Warn("Glean mode is active. Cycle request will be ignored on straw device");
                return;
            }
            Logger.Info("Cycle requested on straw device");
            switch (collectionMode)
            {
                case CollectionMode.Manual:
                    // TotalObservers is 1, so one plot script is queued. If no script is loaded, a
                    // manual cycle command is sent instead.
                    for (int i = 1; i <= TotalObservers; i++)
                    {
                        if (this.QueueScript(CycleScriptType.Plot, i))
                        {
                            Logger.InfoFormatted("Queued plot script for observer {0}.", i);
                        }
                        else
                        {
                            Logger.Error("No Cycle Script calling manual cycle.");
                            var cycleCmdResult = VcgCommands.H2ControlCommands.Send(Rpdo1Command.Commands.CycleManual);
                            if (CommandHandler.Wait(cycleCmdResult, true, 5000) != CommandHandlerWaitResult.Succeeded)
                            {
                                Logger.Error(cycleCmdResult.Exception.Message, cycleCmdResult.Exception);
                            }
                        }
                    }

                    break;

                case CollectionMode.Automatic:
                    // The cycle is skipped when a flush is already pending, so the command is not
                    // sent twice.
                    if (VcgCommands.H2StateInfo.FlushPending == false)
                    {
                        var cycleCmdResult = VcgCommands.H2ControlCommands.Send(Rpdo1Command.Commands.CycleManual);
                        if (CommandHandler.Wait(cycleCmdResult, true, 5000) != CommandHandlerWaitResult.Succeeded)
                        {
                            Logger.Error(cycleCmdResult.Exception.Message, cycleCmdResult.Exception);
                            break;
                        }
                    }
                    else
                    {
                        Logger.WarnFormatted("Flush was already pending previously when flush requested.");
                    }


                    break;
            }
        }

        /// <summary>
        /// Performs any actions necessary after the countdown timer has been started.
        /// </summary>
        /// <param name="collectionMode">The collection mode.</param>
        protected override void NotifyCountdownTimerStarted(CollectionMode collectionMode)
        {
            Logger.Debug("Straw weight countdown timer started called.");
        }

        /// <summary>
        /// Called when [countdown timer expired].
        /// </summary>
        /// <param name="collectionMode">The collection mode.</param>
        protected override void OnCountdownTimerExpired(CollectionMode collectionMode)
        {
            Logger.Debug("Straw weight countdown timer expired called.");
        }

        /// <summary>
        /// Starts the collection.
        /// </summary>
        /// <remarks>The VCG has no notion of a collection mode. The H2Gateway (and since this is embedded device, the VCG) supports GatewayMode, which may be associated with a harvest.  There are 2 supported gateway explicitly supported in embedded/native communication:  WeigherFlow is really all that is needed, which implied GatewayCollectionManual.</remarks>
        protected override void StartCollection(CollectionMode collectionMode)
        {
            // EnterHarvest fails unless the node is Operational, so this is checked first and
            // throws.
            if (VcgCommands.Heartbeat.NodeState != NodeState.Operational)
            {
                throw new InvalidOperationException("Node state must be operation before entering Harvest");
            }

            _plotTimer.Reset();
            Logger.Info("Starting collection on " + Name);

            //becuase the straw weigh only goes to zero at the end of the plot, weight tripping is not usable without real time streaming.
            if (VcgCommands.WeightSensor.RealTimeStreamingRate.Value <= 0 && collectionMode == CollectionMode.Automatic)
            {
                RaiseWarningOccurred(new WarningEventArgs("Real time streaming is disabled so weight tripping will be disabled."));
            }

            ResetDataAggregation();
            //Make sure we are not running other tests
            VcgCommands.H2ControlCommands.MoistureDisable = true;
            VcgCommands.H2ControlCommands.TestWeightDisable = true;
            // Manual mode maps to GatewayCollectionManual, and Automatic maps to WeigherFlow.
            var result = VcgCommands.H2ControlCommands.Send(Rpdo1Command.Commands.EnterHarvest, (collectionMode == CollectionMode.Manual) ? GatewayCollectionMode.GatewayCollectionManual : GatewayCollectionMode.WeigherFlow);
            var cmdResult = CommandHandler.WaitOnResult(result, true, 10000);

            // Collection fails when the wait does not succeed, or when an exception came with an
            // unsuccessful completion.
            if (cmdResult != CommandHandlerWaitResult.Succeeded || result.Exception != null && result.CompletedSuccessfully == false)
            {
                Logger.ErrorFormatted("Failed to start collection: {0} {1}", cmdResult, result.Exception);
                throw new DeviceCommandException("Failed to start collection", result.Exception);
            }
        }

        /// <summary>
        /// Stops the collection.
        /// </summary>
        protected override void StopCollection(CollectionMode collectionMode)
        {
            Logger.InfoFormatted("Exiting collection mode {0}", collectionMode);

            VcgCommands.H2ControlCommands.Send(Rpdo1Command.Commands.ExitHarvestMode).Wait(true, 5000);
            _plotTimer.Stop();
            // The plot count restarts at zero for each collection.
            CurrentPlot = 0;
        }

        /// <summary>
        /// Checks if the device is capable of collecting grain in the given mode.
        /// </summary>
        public override bool CanCollectInMode(CollectionMode collectionMode)
        {
            return true;
        }

        /// <summary>
        /// Tares the device
        /// </summary>
        public override void Tare()
        {
            Logger.Info("Performing Tare");
            // A TareCheck script, when loaded, replaces the Tare command. A script error is thrown
            // again as ScriptException, and RaiseTared is then skipped.
            if (ScriptRunner.HasDeviceScript(DeviceScriptType.TareCheck))
            {
                Logger.Debug("Performing tare from script.");
                //This is done so we can trigger the script off the Straw weigher
                Exception previousException = RunDeviceScript(DeviceScriptType.TareCheck);
                if (previousException != null)
                {
                    throw new ScriptException(previousException.Message, previousException);
                }
            }
            else
            {
                Logger.Debug("Performing tare all command.");
                VcgCommands.H2ControlCommands.Send(Rpdo1Command.Commands.Tare).Wait(true, 15000);
            }

            RaiseTared();
            Logger.Debug("Completed tare");
        }

        /// <summary>Handles the error.</summary>
        /// <param name="error">The error.</param>
        /// <returns></returns>
        public override string HandleError(VcgErrors error)
        {
            //When tripping occurs on the straw weigher we just ignore it, since this is a known behavior of the straw weigher.
            if (error == VcgErrors.WeightTripping)
            {
                return null;
            }

            return base.HandleError(error);
        }
    }
}
