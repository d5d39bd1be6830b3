// Stand-in for the maker's device framework, ELBELIA.Devices: the device base, plot collection
// contracts, loggers and the measurement aggregator.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Scripting;
using JS.Common.Logging;

namespace ELBELIA.Devices
{
    public enum CollectionMode
    {
        Manual,
        Automatic
    }

    public enum GrainGageDataType
    {
        Weight
    }

    public class EnabledEventArgs : EventArgs
    {
    }

    public class DisabledEventArgs : EventArgs
    {
    }

    public class CollectionEnabledChangedArgs : EventArgs
    {
        public CollectionEnabledChangedArgs(bool newValue)
        {
            NewValue = newValue;
        }

        public bool NewValue { get; }
    }

    public class WarningEventArgs : EventArgs
    {
        public WarningEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    public class DeviceEnableException : Exception
    {
        public DeviceEnableException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    public class DeviceCommandException : Exception
    {
        public DeviceCommandException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    public interface IDeviceLoggerProvider
    {
        ILogger GetLogger(string name);
    }

    public class DefaultLoggerProvider : IDeviceLoggerProvider
    {
        public static DefaultLoggerProvider Default { get; } = new DefaultLoggerProvider();

        public ILogger GetLogger(string name) => new ConsoleLogger(name);
    }

    public interface IDeviceModule
    {
        string Name { get; }
    }

    public interface IEnableable
    {
        bool IsEnabled { get; }

        bool Enable();

        void Disable(bool force);
    }

    public interface IPlotCollector
    {
        event EventHandler<CollectionEnabledChangedArgs> CollectionEnabledChanged;

        string DisplayName { get; }

        ILogger Logger { get; }

        bool IsCycling { get; }

        bool CollectionEnabled { get; }

        bool EnableEmulator { get; }
    }

    /// <summary>A device that the host attaches to a plot collector and drives through these calls.</summary>
    public interface IPlotCollectorAttachment
    {
        bool EnableOnAttach { get; set; }

        IPlotCollector AttachedParent { get; }

        void AttachToCollector(IPlotCollector collector);

        void DetachFromCollector(IPlotCollector collector);

        void HandleEnterPress();

        void HandleKeyPress(Key key, ModifierKeys modifierKeys);

        void PreCycleHook(int observer, int cycle, int completedCycles, bool flush);

        void PostCycleHook(int observer, int cycle, int completedCycles, bool flush);

        void PrePlotHook(int observer, int currentCycle, int cyclesCompleted);

        void PostPlotHook(int observer, int currentCycle, int completedCycles);

        void PreScriptHook(int observer, CycleScriptType scriptType);

        void PostScriptHook(int observer, CycleScriptType scriptType, DeviceScriptStatus scriptStatus, int errorCode, Exception exception);

        void CompleteCycle(int observer, int cycle, int completedCycles, bool flush);

        void CompletePlot(int observer, int currentCycle, int completedCycles);
    }

    public abstract class Device : IEnableable, IDisposable
    {
        protected Device(string configurationRoot, string deviceRoot, IDeviceLoggerProvider loggerProvider, string loggerName)
        {
            ConfigurationRoot = configurationRoot;
            DeviceRoot = deviceRoot;
            Logger = loggerProvider.GetLogger(loggerName);
        }

        public event EventHandler<EnabledEventArgs> Enabled;

        public event EventHandler<DisabledEventArgs> Disabled;

        public abstract string Name { get; }

        public virtual string DisplayName => Name;

        public abstract string Version { get; }

        public ILogger Logger { get; }

        public string ConfigurationRoot { get; }

        public string DeviceRoot { get; }

        public bool IsEnabled { get; private set; }

        public DiagnosticLogger DiagnosticLogger { get; set; }

        /// <summary>Runs EnableDevice and raises Enabled when it succeeds.</summary>
        public bool Enable()
        {
            IsEnabled = EnableDevice();
            if (IsEnabled)
            {
                Enabled?.Invoke(this, new EnabledEventArgs());
            }

            return IsEnabled;
        }

        /// <summary>Runs DisableDevice and raises Disabled.</summary>
        public void Disable(bool force)
        {
            DisableDevice();
            IsEnabled = false;
            Disabled?.Invoke(this, new DisabledEventArgs());
        }

        public void Dispose()
        {
            if (IsEnabled)
            {
                Disable(true);
            }
        }

        protected abstract bool EnableDevice();

        protected abstract void DisableDevice();
    }

    /// <summary>Keeps the cycle and plot data measured for each observer.</summary>
    public class GrainMeasurementAggregator
    {
        private readonly Func<int> _currentPlot;
        private readonly List<(string Name, int Number, int Observer, int Value)> _measurements = new List<(string, int, int, int)>();

        public GrainMeasurementAggregator(Func<int> currentPlot)
        {
            _currentPlot = currentPlot;
        }

        public int CurrentPlot => _currentPlot();

        /// <summary>The data recorded: the property's name, the cycle or plot number, the observer and the value.</summary>
        public IReadOnlyList<(string Name, int Number, int Observer, int Value)> Measurements
        {
            get { lock (_measurements) return _measurements.ToList(); }
        }

        /// <summary>Records a cycle's value and sets it on the property.</summary>
        public void AddCycleData(DeviceProperty<int> property, int cycle, int observer, int value) => Add(property, cycle, observer, value);

        /// <summary>Records a plot's value and sets it on the property.</summary>
        public void AddPlotData(DeviceProperty<int> property, int plot, int observer, int value) => Add(property, plot, observer, value);

        public void Reset(int observer)
        {
            lock (_measurements) _measurements.RemoveAll(m => m.Observer == observer);
        }

        public void Reset()
        {
            lock (_measurements) _measurements.Clear();
        }

        private void Add(DeviceProperty<int> property, int number, int observer, int value)
        {
            property.SetValue(value);
            lock (_measurements) _measurements.Add((property.Name, number, observer, value));
        }
    }
}
