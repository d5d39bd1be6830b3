// Stand-in for the maker's device framework, ELBELIA.Devices.VCG: the VCG (CAN) device base and its
// modules. It does what the straw weight's overrides rely on, and no simulation of the weigher.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.Commands;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Firmware;
using ELBELIA.Devices.Scripting;
using ELBELIA.Devices.VCG.Commands;
using Mvvm.Overlay.Notification;

namespace ELBELIA.Devices.VCG
{
    public enum GrainGageType
    {
        Single,
        Twin,
        Triple,
        StrawWeigher
    }

    public enum NodeState
    {
        Unknown,
        PreOperational,
        Operational,
        Stopped
    }

    public enum VcgErrors
    {
        WeightTripping,
        HopperNotEmpty
    }

    public enum ActuatorType
    {
        Standard,
        LvActStopper
    }

    public interface IVCGActuator
    {
        ActuatorType ActuatorType { get; }
    }

    public interface ICanPort
    {
    }

    public interface IHmCanModule
    {
        ICanPort CanPort { get; }
    }

    public interface IVCGModule : IDeviceModule
    {
    }

    public interface IVCGDevice : IPlotCollector
    {
        event EventHandler GleanStarted;

        event EventHandler GleanStopped;

        IEnumerable<IActuator> Actuators { get; }

        bool IsGleanModeActive { get; }

        bool IsDiagnosticsEnabled { get; }

        GrainGageType GrainGageType { get; }

        void EnterGlean();

        void ExitGlean();

        void EnableDiagnostics();

        void DisableDiagnostics();

        void Tare();
    }

    public class VCGCycleEventArgs : EventArgs
    {
        public VCGCycleEventArgs(int observer, bool isFlush)
        {
            Observer = observer;
            IsFlush = isFlush;
        }

        public int Observer { get; }

        public bool IsFlush { get; }
    }

    public class VCGHardwareModule : IVCGModule
    {
        public VCGHardwareModule(VCGDevice device, string name, int nodeId)
        {
            Name = name;
        }

        public string Name { get; }

        public FirmwareInfo FirmwareInfo { get; } = new FirmwareInfo();
    }

    public class DiagnosticModule : IVCGModule
    {
        public DiagnosticModule(IVCGDevice device)
        {
        }

        public string Name => "Diagnostics";
    }

    public class DspTiltSettingsModule : IVCGModule
    {
        public DspTiltSettingsModule(VCGDevice device, int nodeId)
        {
        }

        public string Name => "DSP Tilt Settings";
    }

    internal class CanBus : ICanPort
    {
    }

    public abstract class VCGDevice : Device, IVCGDevice, IHmCanModule, ISettingsProvider, IInfoProvider
    {
        private readonly List<IVCGModule> _modules = new List<IVCGModule>();
        private readonly List<IDataSourceProperty> _properties = new List<IDataSourceProperty>();
        private readonly List<IDeviceSetting> _settings = new List<IDeviceSetting>();
        private readonly Dictionary<int, TaskCompletionSource<bool>> _dataWaits = new Dictionary<int, TaskCompletionSource<bool>>();

        protected VCGDevice(string configurationRoot, string deviceRoot, DeviceScriptRunner scriptRunner, IDeviceLoggerProvider loggerProvider, string name)
            : base(configurationRoot, deviceRoot, loggerProvider, name)
        {
            ScriptRunner = scriptRunner;
            GrainMeasurementAggregator = new GrainMeasurementAggregator(() => CurrentPlot);
        }

        public event EventHandler<CollectionEnabledChangedArgs> CollectionEnabledChanged;

        public event EventHandler GleanStarted;

        public event EventHandler GleanStopped;

        public event EventHandler Tared;

        public event EventHandler SettingsSaved;

        public event EventHandler SettingsChanged;

        public event EventHandler<WarningEventArgs> WarningOccurred;

        public event EventHandler<DevicePropertyChangedEventArgs<GrainGageType>> GrainGageTypeChanged;

        public VcgDeviceCommands VcgCommands { get; protected set; }

        public CommandProcessor CommandProcessor { get; protected set; }

        public ICanPort CanPort { get; } = new CanBus();

        public IEnumerable<VCGCommand> CommandRegistry => VcgCommands.All;

        public IEnumerable<IActuator> Actuators => VcgCommands.ActuatorCommands.Commands;

        public GrainGageType GrainGageType => VcgCommands.SystemSettings.GrainGageType.Value;

        public NodeState NodeState => VcgCommands.Heartbeat.NodeState;

        public string ImagePath { get; set; }

        public object DescriptionProvider => this;

        public bool SupportsEmulation { get; protected set; }

        public bool EnableEmulator { get; set; }

        public bool SkipSettingsRefresh { get; set; }

        public bool SkipModuleValidation { get; set; }

        public bool SkipInitialization { get; set; }

        public bool IsEnabling { get; protected set; }

        public bool RepetitiveWeightSupported { get; protected set; }

        public CollectionMode CollectionMode { get; set; }

        public bool CollectionEnabled { get; private set; }

        public bool IsGleanModeActive { get; private set; }

        public bool IsDiagnosticsEnabled { get; private set; }

        public bool IsCycling { get; private set; }

        public bool IsPlotInProgress { get; private set; }

        public bool IsFlush { get; protected set; }

        public int CurrentPlot { get; protected set; }

        public int CurrentCycle { get; private set; }

        public int CurrentObserver { get; private set; }

        public Stopwatch CycleTimer { get; } = new Stopwatch();

        public DeviceProperty<double> Weight { get; } = new DeviceProperty<double>("Weight");

        public DeviceProperty<int> CycleTime { get; protected set; }

        public IEnumerable<IDataSourceProperty> DataSources => _properties.Where(p => p.IsDataSource);

        public GrainMeasurementAggregator GrainMeasurementAggregator { get; }

        public DiagnosticModule DiagnosticModule { get; protected set; }

        public DspTiltSettingsModule DspTiltSettingsModule { get; protected set; }

        public VCGHardwareModule DspModule { get; protected set; }

        public virtual bool SupportsCountdown => true;

        public virtual bool IsManualCycleAllowed => true;

        public virtual int TotalObservers => 1;

        public string SettingsRoot => ConfigurationRoot;

        public virtual string SettingsFilepath => Path.Combine(SettingsRoot, Name + ".xml");

        public virtual string TempSettingsFilepath => SettingsFilepath + ".sdw";

        protected DeviceScriptRunner ScriptRunner { get; }

        protected IEnumerable<IFirmwareInstaller> FirmwareInstallers => GetHardwareModules().Select(GetFirmwareInstaller).Where(i => i != null).Distinct();

        public CommandProcessor GetVCGCommandProcessor() => CommandProcessor ?? new CommandProcessor(GetCanPort());

        public IEnumerable<IVCGModule> GetHardwareModules() => _modules.OfType<VCGHardwareModule>();

        /// <summary>Runs the overload with CollectionMode, then sets CollectionEnabled and raises CollectionEnabledChanged.</summary>
        public void StartCollection()
        {
            StartCollection(CollectionMode);
            CollectionEnabled = true;
            CollectionEnabledChanged?.Invoke(this, new CollectionEnabledChangedArgs(true));
        }

        public void StopCollection()
        {
            StopCollection(CollectionMode);
            CollectionEnabled = false;
            CollectionEnabledChanged?.Invoke(this, new CollectionEnabledChangedArgs(false));
        }

        public void Cycle() => Cycle(CollectionMode);

        public virtual void EnterGlean()
        {
            RunGleanScript(DeviceScriptType.StartGlean);
            IsGleanModeActive = true;
            GleanStarted?.Invoke(this, EventArgs.Empty);
        }

        public virtual void ExitGlean()
        {
            RunGleanScript(DeviceScriptType.StopGlean);
            IsGleanModeActive = false;
            GleanStopped?.Invoke(this, EventArgs.Empty);
        }

        public virtual void EnableDiagnostics() => IsDiagnosticsEnabled = true;

        public virtual void DisableDiagnostics() => IsDiagnosticsEnabled = false;

        public virtual void Tare()
        {
            VcgCommands.H2ControlCommands.Send(Rpdo1Command.Commands.Tare).Wait(true, 15000);
            RaiseTared();
        }

        public virtual void SetupForCollect()
        {
            if (ScriptRunner.HasDeviceScript(DeviceScriptType.CollectionSetup))
            {
                RunDeviceScript(DeviceScriptType.CollectionSetup);
            }
        }

        public virtual bool CanCollectInMode(CollectionMode collectionMode) => true;

        public virtual string HandleError(VcgErrors error) => $"{DisplayName} reported {error}";

        /// <summary>Reads every SDO setting from the module again.</summary>
        public void RefreshSettings()
        {
            foreach (var read in VcgCommands.SdoReads)
            {
                read();
            }
        }

        public DeviceCommandResult ResetSettings(Action<IDeviceCommandResult> callback)
        {
            var result = VcgCommands.H2ControlCommands.SendText("ResetSettings");
            callback?.Invoke(result);
            return result;
        }

        /// <summary>Writes the registered settings to SettingsFilepath and raises SettingsSaved.</summary>
        public void SaveSettings()
        {
            Directory.CreateDirectory(SettingsRoot);
            new XElement("Settings", _settings.Select(s => new XElement("Setting", new XAttribute("Name", s.Name), s.DisplayValue))).Save(SettingsFilepath);
            SettingsSaved?.Invoke(this, EventArgs.Empty);
        }

        public void LoadSettingsFromDisk()
        {
            if (!File.Exists(SettingsFilepath))
            {
                return;
            }

            foreach (XElement element in XElement.Load(SettingsFilepath).Elements("Setting"))
            {
                _settings.FirstOrDefault(s => s.Name == (string)element.Attribute("Name"))?.Load(element.Value);
            }
        }

        internal void OnVcgCycleStarted(int observer)
        {
            IsCycling = true;
            CurrentObserver = observer;
            CurrentCycle++;
            CycleTimer.Restart();
        }

        internal void OnVcgCycleCompleted()
        {
            IsCycling = false;
            CycleTimer.Stop();
        }

        internal void OnVcgPlotStarted(int observer)
        {
            IsPlotInProgress = true;
            CurrentObserver = observer;
        }

        internal void OnVcgPlotCompleted(int observer)
        {
            IsPlotInProgress = false;
            OnPlotCompleted(observer, CurrentCycle);
        }

        /// <summary>A weight reading: sets Weight and completes the wait for the current plot's data.</summary>
        internal void OnWeightReceived(double weight)
        {
            Weight.SetValue(weight);
            lock (_dataWaits)
            {
                if (_dataWaits.TryGetValue(CurrentPlot, out var wait))
                {
                    _dataWaits.Remove(CurrentPlot);
                    wait.SetResult(true);
                }
            }
        }

        internal void RaiseGrainGageTypeChanged(DevicePropertyChangedEventArgs<GrainGageType> e) => GrainGageTypeChanged?.Invoke(this, e);

        protected Task AwaitDataReceivedAsync(GrainGageDataType dataType, int plot)
        {
            lock (_dataWaits)
            {
                var wait = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _dataWaits[plot] = wait;
                return wait.Task;
            }
        }

        protected override bool EnableDevice()
        {
            CommandProcessor = GetVCGCommandProcessor();
            CommandProcessor.ActivateCommands(CommandRegistry);
            CommandProcessor.Enable();
            return true;
        }

        protected override void DisableDevice() => CommandProcessor?.Disable();

        protected virtual ICanPort GetCanPort() => CanPort;

        protected virtual FirmwareInstaller GetFirmwareInstaller(IVCGModule module) => null;

        protected void ValidateModules() => ValidateFirmwareVersions();

        protected virtual void ValidateFirmwareVersions()
        {
            foreach (IFirmwareInstaller installer in FirmwareInstallers)
            {
                installer.ValidateFirmwareVersionRequirement(new List<IDeviceModule>(), 2000);
            }
        }

        protected void AddModule(IVCGModule module) => _modules.Add(module);

        /// <summary>No actuator modules are attached in the stand-in, so there is nothing to remove.</summary>
        protected void RemoveActuatorModules()
        {
        }

        protected void InitializeVCG()
        {
            if (ScriptRunner.HasDeviceScript(DeviceScriptType.Initialization))
            {
                RunDeviceScript(DeviceScriptType.Initialization);
            }
        }

        protected virtual string ConfigureGrainGageType() => string.Empty;

        protected virtual void OverrideSettings()
        {
        }

        /// <summary>Drops the shadow copy of the settings.</summary>
        protected void InvalidateShadowSettings() => File.Delete(TempSettingsFilepath);

        protected virtual void StartCollection(CollectionMode collectionMode)
        {
        }

        protected virtual void StopCollection(CollectionMode collectionMode)
        {
        }

        protected virtual void Cycle(CollectionMode collectionMode) => VcgCommands.H2ControlCommands.Send(Rpdo1Command.Commands.CycleManual);

        protected virtual bool CanProceed(int observer, int currentCycle, int cycleCount, bool flush) => true;

        protected virtual void NotifyCountdownTimerStarted(CollectionMode collectionMode)
        {
        }

        protected virtual void OnCountdownTimerExpired(CollectionMode collectionMode)
        {
        }

        protected virtual void OnPlotCompleted(int observer, int currentCycle) => Logger.Debug($"{Name} plot {CurrentPlot} completed on observer {observer}");

        protected virtual void OnTareCheckComplete() => Logger.Debug($"{Name} tare check complete");

        protected void RaiseTared() => Tared?.Invoke(this, EventArgs.Empty);

        protected void RaiseWarningOccurred(WarningEventArgs e)
        {
            Logger.Warn(e.Message);
            WarningOccurred?.Invoke(this, e);
        }

        protected void RaiseCommandInitializationComplete(object sender, EventArgs e) => Logger.Debug($"{Name} commands initialized");

        protected void ResetDataAggregation() => GrainMeasurementAggregator.Reset();

        protected T RegisterProperty<T>(T property) where T : IDataSourceProperty
        {
            _properties.Add(property);
            return property;
        }

        protected DeviceSetting<T> RegisterSetting<T>(string name, string displayName, string description, string group, string category, string helpUrl, bool advanced,
            IPropertyValueValidator validator, NumericValueFormatter formatter, DevicePropertyUnits units)
        {
            var setting = new DeviceSetting<T>(name, displayName, validator) { Advanced = advanced };
            setting.ValueChanged += (sender, e) => SettingsChanged?.Invoke(this, EventArgs.Empty);
            _settings.Add(setting);
            return setting;
        }

        /// <summary>Shows the scripts that failed validation.</summary>
        protected void NotifyResults(List<ScriptValidationItem> results)
        {
            if (results.Count > 0)
            {
                UserNotification.SendWarning(string.Join("; ", results), $"{DisplayName} script validation");
            }
        }

        protected Exception RunDeviceScript(DeviceScriptType scriptType) => ScriptRunner.Run(scriptType.ToString());

        protected bool QueueScript(CycleScriptType scriptType, int observer)
        {
            if (!ScriptRunner.HasCycleScript(scriptType, observer))
            {
                return false;
            }

            ScriptRunner.Run($"{scriptType} {observer}");
            return true;
        }

        private void RunGleanScript(DeviceScriptType scriptType)
        {
            Exception error = ScriptRunner.HasDeviceScript(scriptType) ? RunDeviceScript(scriptType) : null;
            if (error != null)
            {
                throw new ScriptException(error.Message, error);
            }
        }
    }

    /// <summary>The parent grain gauge that the straw weigher attaches to.</summary>
    public class H2GrainGage : VCGDevice
    {
        public H2GrainGage(string configurationRoot, string deviceRoot)
            : base(configurationRoot, deviceRoot, new DeviceScriptRunner("H2GrainGage"), DefaultLoggerProvider.Default, "H2GrainGage")
        {
            VcgCommands = VcgDeviceCommands.CreateInstance(this, 1);
        }

        public static Version FirmwareVersionRequirement { get; } = new Version(7, 0);

        public override string Name => "H2 GrainGage";

        public override string Version => "stand-in";

        public VcgDeviceCommands Commands => VcgCommands;
    }
}
