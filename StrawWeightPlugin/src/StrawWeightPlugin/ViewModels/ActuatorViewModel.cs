/*
 * Wraps one actuator for binding, forwarding its name, verbs and state. The constructor subscribes
 * to the actuator's StateChanged and raises change notifications for IsClosed, IsOpen and State;
 * Cleanup must be called to remove that subscription.
 */
namespace StrawWeightPlugin.ViewModels
{
    using System;

    using GalaSoft.MvvmLight;

    using ELBELIA.Devices.Actuators;

    public class ActuatorViewModel : ViewModelBase
    {
        private readonly IActuator _actuator;

        public ActuatorViewModel(IActuator actuator)
        {
            if (actuator == null)
            {
                throw new ArgumentNullException(nameof(actuator));
            }

            _actuator = actuator;
            _actuator.StateChanged += WhenActuatorStateChanges;
        }

        public string CloseVerb => _actuator.CloseVerb;

        public override void Cleanup()
        {
            base.Cleanup();
            _actuator.StateChanged -= WhenActuatorStateChanges;
        }

        public bool IsClosed => _actuator.IsClosed;

        public bool IsOpen => _actuator.IsOpen;

        public string OpenVerb => _actuator.OpenVerb;

        public ActuatorState State => _actuator.State;

        /// <summary>
        /// Only the three state-derived properties are re-raised; Name and the verbs are not.
        /// </summary>
        private void WhenActuatorStateChanges(object sender, EventArgs e)
        {
            RaisePropertyChanged(() => IsClosed);
            RaisePropertyChanged(() => IsOpen);
            RaisePropertyChanged(() => State);
        }

        public IActuator Actuator => _actuator;

        public string Name => _actuator.Name;
    }
}
