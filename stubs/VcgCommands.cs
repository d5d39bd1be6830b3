// Stand-in for the maker's device framework, ELBELIA.Devices.VCG.Commands: the command objects of a
// VCG node. A command sent to the module goes through the device's CommandProcessor. What the
// hardware would report comes in only through the public entry points marked "Entry point".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.Commands;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.VCG.InputOutputs.Feeders;

namespace ELBELIA.Devices.VCG.Commands
{
    public enum CycleLock
    {
        None,
        NoEvacDuringCycle
    }

    public abstract class VCGCommand
    {
        protected VCGCommand(VCGDevice device)
        {
            Device = device;
        }

        /// <summary>Set when the command processor activates the command, cleared by Reset.</summary>
        public bool IsActive { get; internal set; }

        protected VCGDevice Device { get; }

        public virtual void Reset() => IsActive = false;

        internal DeviceCommandResult SendText(string command) => CommandProcessor.Send(Device.CommandProcessor, command);
    }

    /// <summary>A setting held in the module, read and stored through SDO commands.</summary>
    public class SdoSetting<T> : DeviceSetting<T>
    {
        private readonly VCGCommand _command;

        public SdoSetting(VCGCommand command, string name, IPropertyValueValidator validator = null, T value = default(T))
            : base(name, null, validator, value)
        {
            _command = command;
        }

        public DeviceCommandResult Read() => _command.SendText($"Read {Name}");

        public DeviceCommandResult StorePropertyValue() => _command.SendText($"Store {Name} {DisplayValue}");
    }

    /// <summary>The H2 state the module reports.</summary>
    public class Tpdo1Command : VCGCommand
    {
        public Tpdo1Command(VCGDevice device)
            : base(device)
        {
        }

        public event EventHandler<VCGCycleEventArgs> VCGPlotStart;

        public event EventHandler<VCGCycleEventArgs> VCGPlotComplete;

        public event EventHandler<VCGCycleEventArgs> VCGCycleStart;

        public event EventHandler<VCGCycleEventArgs> VCGCycleComplete;

        public event EventHandler<VCGCycleEventArgs> VCGSubCycleStart;

        public event EventHandler<VCGCycleEventArgs> VCGSubCycleComplete;

        public event EventHandler TareCheckComplete;

        public event EventHandler<ConfirmEventArgs> EvacConfirmationRequested;

        public bool FlushPending { get; set; }

        public bool HarvestModeActive { get; set; }

        /// <summary>Entry point: the module starts a plot.</summary>
        public void ReportPlotStart(int observer = 1, bool isFlush = false)
        {
            Device.OnVcgPlotStarted(observer);
            VCGPlotStart?.Invoke(this, new VCGCycleEventArgs(observer, isFlush));
        }

        /// <summary>Entry point: the module completes a plot.</summary>
        public void ReportPlotComplete(int observer = 1, bool isFlush = false)
        {
            VCGPlotComplete?.Invoke(this, new VCGCycleEventArgs(observer, isFlush));
            Device.OnVcgPlotCompleted(observer);
        }

        /// <summary>Entry point: the module starts a cycle.</summary>
        public void ReportCycleStart(int observer = 1, bool isFlush = false)
        {
            Device.OnVcgCycleStarted(observer);
            VCGCycleStart?.Invoke(this, new VCGCycleEventArgs(observer, isFlush));
            VCGSubCycleStart?.Invoke(this, new VCGCycleEventArgs(observer, isFlush));
        }

        /// <summary>Entry point: the module completes a cycle.</summary>
        public void ReportCycleComplete(int observer = 1, bool isFlush = false)
        {
            VCGSubCycleComplete?.Invoke(this, new VCGCycleEventArgs(observer, isFlush));
            VCGCycleComplete?.Invoke(this, new VCGCycleEventArgs(observer, isFlush));
            Device.OnVcgCycleCompleted();
        }

        /// <summary>Entry point: the module completes its tare check.</summary>
        public void ReportTareCheckComplete() => TareCheckComplete?.Invoke(this, EventArgs.Empty);

        /// <summary>Entry point: the module asks to confirm an evacuation; returns whether it was handled.</summary>
        public bool RequestEvacConfirmation()
        {
            var e = new ConfirmEventArgs();
            EvacConfirmationRequested?.Invoke(this, e);
            return e.Handled;
        }

        public class ConfirmEventArgs : EventArgs
        {
            public bool Handled { get; set; }
        }
    }

    /// <summary>The H2 control commands.</summary>
    public class Rpdo1Command : VCGCommand
    {
        public Rpdo1Command(VCGDevice device)
            : base(device)
        {
        }

        public enum Commands
        {
            CycleManual,
            EnterHarvest,
            ExitHarvestMode,
            Tare
        }

        public bool MoistureDisable { get; set; }

        public bool TestWeightDisable { get; set; }

        public bool DiagnosticsDisable { get; set; }

        public DeviceCommandResult Send(Commands command, object argument = null) => SendText(argument == null ? command.ToString() : $"{command} {argument}");

        public DeviceCommandResult Lock(CycleLock cycleLock) => SendText($"Lock {cycleLock}");

        public DeviceCommandResult ExitHarvestMode() => Send(Commands.ExitHarvestMode);
    }

    /// <summary>The module's debug stream.</summary>
    public class Tpdo4Command : VCGCommand
    {
        private readonly StringBuilder _debugText = new StringBuilder();

        public Tpdo4Command(VCGDevice device)
            : base(device)
        {
        }

        public event EventHandler<byte[]> DebugStreamDataReceived;

        /// <summary>All the debug text received so far.</summary>
        public string DebugText
        {
            get { lock (_debugText) return _debugText.ToString(); }
        }

        /// <summary>Entry point: debug stream bytes (ASCII) from the module.</summary>
        public void ReceiveDebugStream(byte[] bytes)
        {
            lock (_debugText) _debugText.Append(Encoding.ASCII.GetString(bytes));
            DebugStreamDataReceived?.Invoke(this, bytes);
        }
    }

    public class WeightSensorCommand : VCGCommand
    {
        public WeightSensorCommand(VCGDevice device)
            : base(device)
        {
            LoadCellCount = new SdoSetting<int>(this, "LoadCellCount", value: 1);
            RealTimeStreamingRate = new SdoSetting<int>(this, "RealTimeStreamingRate");
            EvacuationDelay = new SdoSetting<int>(this, "EvacuationDelay", new NumericPropertyValueValidator(0, 10000));
        }

        public SdoSetting<int> LoadCellCount { get; }

        public SdoSetting<int> RealTimeStreamingRate { get; }

        public SdoSetting<int> EvacuationDelay { get; }

        /// <summary>Entry point: a weight reading from the module.</summary>
        public void ReportWeight(double weight) => Device.OnWeightReceived(weight);
    }

    public class SystemSettingsCommand : VCGCommand
    {
        public SystemSettingsCommand(VCGDevice device)
            : base(device)
        {
            GrainGageType = new SdoSetting<GrainGageType>(this, "GrainGageType");
            GrainGageType.ValueChanged += (sender, e) => device.RaiseGrainGageTypeChanged(e);
        }

        public SdoSetting<GrainGageType> GrainGageType { get; }
    }

    public class HeartbeatCommand : VCGCommand
    {
        private readonly object _lock = new object();

        public HeartbeatCommand(VCGDevice device)
            : base(device)
        {
        }

        public NodeState NodeState { get; private set; }

        public bool SuppressHeartbeatTimeout { get; set; }

        /// <summary>Entry point: a heartbeat with the node's state.</summary>
        public void ReportNodeState(NodeState nodeState)
        {
            lock (_lock)
            {
                NodeState = nodeState;
                Monitor.PulseAll(_lock);
            }
        }

        /// <summary>Waits for the next heartbeat in the given state; false after the timeout.</summary>
        public bool AwaitNext(NodeState nodeState, int timeoutMs)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (_lock)
            {
                do
                {
                    int left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0 || !Monitor.Wait(_lock, left))
                    {
                        return false;
                    }
                }
                while (NodeState != nodeState);
            }

            return true;
        }
    }

    /// <summary>One actuator output of the module.</summary>
    public class ActuatorCommands : VCGCommand, IActuator, IVCGActuator
    {
        public ActuatorCommands(VCGDevice device, int absoluteActuatorNumber, string name)
            : base(device)
        {
            AbsoluteActuatorNumber = absoluteActuatorNumber;
            Name = name;
            DisplayName = name;
        }

        public event EventHandler<ActuatorStateChangedEventArgs> StateChanged;

        public int AbsoluteActuatorNumber { get; }

        public string Name { get; }

        public string DisplayName { get; set; }

        public string OpenVerb { get; set; } = "Open";

        public string CloseVerb { get; set; } = "Close";

        public ActuatorType ActuatorType { get; set; }

        public IList<string> Categories { get; } = new List<string> { "Actuators" };

        public bool IsConnected { get; private set; }

        public ActuatorState State { get; private set; }

        public bool IsOpen => State == ActuatorState.Open;

        public bool IsClosed => State == ActuatorState.Closed;

        public bool OpenPending { get; private set; }

        public bool ClosePending { get; private set; }

        IEnumerable<string> IActuator.Categories => Categories;

        public void InvalidateConnected(bool connected) => IsConnected = connected;

        /// <summary>Sends the open; the actuator stays pending when the command fails.</summary>
        public IDeviceCommandResult Open(Action<IDeviceCommandResult> callback = null)
        {
            OpenPending = true;
            return Actuate("Open", ActuatorState.Open, callback);
        }

        public IDeviceCommandResult Close(Action<IDeviceCommandResult> callback = null)
        {
            ClosePending = true;
            return Actuate("Close", ActuatorState.Closed, callback);
        }

        public void ResetPending() => OpenPending = ClosePending = false;

        public override void Reset()
        {
            base.Reset();
            ResetPending();
        }

        private IDeviceCommandResult Actuate(string verb, ActuatorState state, Action<IDeviceCommandResult> callback)
        {
            DeviceCommandResult result = SendText($"{verb} {DisplayName}");
            if (result.CompletedSuccessfully)
            {
                ResetPending();
                State = state;
                StateChanged?.Invoke(this, new ActuatorStateChangedEventArgs(state));
            }

            callback?.Invoke(result);
            return result;
        }
    }

    public class ActuatorCommandGroup
    {
        public ActuatorCommandGroup(VCGDevice device)
        {
            Commands = Enumerable.Range(1, 6).Select(n => new ActuatorCommands(device, n, n <= 3 ? $"Actuator {n}" : $"Relay {n - 2}")).ToList();
        }

        public IReadOnlyList<ActuatorCommands> Commands { get; }
    }

    /// <summary>The command objects of one VCG node.</summary>
    public class VcgDeviceCommands
    {
        private VcgDeviceCommands(VCGDevice device)
        {
            H2StateInfo = new Tpdo1Command(device);
            H2ControlCommands = new Rpdo1Command(device);
            H2Diagnostics = new Tpdo4Command(device);
            WeightSensor = new WeightSensorCommand(device);
            SystemSettings = new SystemSettingsCommand(device);
            Heartbeat = new HeartbeatCommand(device);
            ActuatorCommands = new ActuatorCommandGroup(device);
            All = new VCGCommand[] { H2StateInfo, H2ControlCommands, H2Diagnostics, WeightSensor, SystemSettings, Heartbeat, new DiagnosticKernelCommand(device) }
                .Concat(ActuatorCommands.Commands).ToList();
        }

        public Tpdo1Command H2StateInfo { get; }

        public Rpdo1Command H2ControlCommands { get; }

        public Tpdo4Command H2Diagnostics { get; }

        public WeightSensorCommand WeightSensor { get; }

        public SystemSettingsCommand SystemSettings { get; }

        public HeartbeatCommand Heartbeat { get; }

        public ActuatorCommandGroup ActuatorCommands { get; }

        public IReadOnlyList<VCGCommand> All { get; }

        internal IEnumerable<Func<DeviceCommandResult>> SdoReads => new Func<DeviceCommandResult>[] { SystemSettings.GrainGageType.Read, WeightSensor.LoadCellCount.Read, WeightSensor.RealTimeStreamingRate.Read, WeightSensor.EvacuationDelay.Read };

        public static VcgDeviceCommands CreateInstance(VCGDevice device, int nodeId) => new VcgDeviceCommands(device);

        public T Get<T>() where T : VCGCommand => All.OfType<T>().First();
    }
}

namespace ELBELIA.Devices.VCG.InputOutputs.Feeders
{
    using ELBELIA.Devices.DeviceProperties;
    using ELBELIA.Devices.VCG.Commands;

    public class DiagnosticKernelCommand : VCGCommand
    {
        public DiagnosticKernelCommand(VCGDevice device)
            : base(device)
        {
        }

        public DeviceProperty<bool> DebugStreamingEnable { get; } = new DeviceProperty<bool>("DebugStreamingEnable");
    }
}

namespace ELBELIA.Devices.VCG.VCG.Sdo
{
    public enum GatewayCollectionMode
    {
        GatewayCollectionManual,
        WeigherFlow
    }
}

namespace ELBELIA.Devices.VCG.DeviceProperties
{
    public static class VCGPropertyGroups
    {
        public const string SystemSettings = "System Settings";
    }
}
