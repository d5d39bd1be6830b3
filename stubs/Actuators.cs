// Stand-in for the maker's device framework, ELBELIA.Devices.Actuators.
using System;
using System.Collections.Generic;
using ELBELIA.Devices.Commands;

namespace ELBELIA.Devices.Actuators
{
    public enum ActuatorState
    {
        Unknown,
        Open,
        Closed
    }

    public class ActuatorStateChangedEventArgs : EventArgs
    {
        public ActuatorStateChangedEventArgs(ActuatorState state)
        {
            State = state;
        }

        public ActuatorState State { get; }
    }

    public interface IActuator
    {
        event EventHandler<ActuatorStateChangedEventArgs> StateChanged;

        string Name { get; }

        string OpenVerb { get; }

        string CloseVerb { get; }

        IEnumerable<string> Categories { get; }

        ActuatorState State { get; }

        bool IsOpen { get; }

        bool IsClosed { get; }

        bool OpenPending { get; }

        bool ClosePending { get; }

        IDeviceCommandResult Open(Action<IDeviceCommandResult> callback);

        IDeviceCommandResult Close(Action<IDeviceCommandResult> callback);

        void ResetPending();
    }
}
