// Stand-in for the maker's resources: ELBELIA.Devices.Properties and ELBELIA.Alta.Properties.
// The texts are plain English stand-ins for the host's translated strings.
namespace ELBELIA.Devices.Properties
{
    public static class Resource
    {
        public const string Close = "Close";
        public const string Yes = "Yes";
        public const string No = "No";
    }
}

namespace ELBELIA.Alta.Properties
{
    public static class Resource
    {
        public const string Tare = "Tare";
        public const string ___Enter_Glean__ = "Enter Glean";
        public const string ___Exit_Glean__ = "Exit Glean";
        public const string Failed_to_enter_glean_mode = "Failed to enter glean mode";
        public const string Failed_to_exit_glean_mode = "Failed to exit glean mode";
        public const string Cal_TaringTransitionMessage = "Taring, please wait...";
        public const string CalibrationViewModel_Tare_Tare_Error = "Tare Error";
        public const string DiagnosticsViewModel_CreateCategoriesGridForSelectedDevice_Actuators = "Actuators";
        public const string ActuatorControlsViewModel_StartCommandWatchdog_Pending_actuation___0___never_completed_on___1__ = "Pending actuation '{0}' never completed on '{1}'";
        public const string ActuatorControlsViewModel_StartCommandWatchdog_Failed_to_actuate__0__ = "Failed to actuate {0}";
        public const string ActuatorControlsViewModel_StartCommandWatchdog_Actuator_Command_Failed = "Actuator Command Failed";
        public const string FactoryReset = "Factory Reset";
        public const string FactoryResetDescription = "Restores the module's settings to their factory defaults.";
        public const string InitiateFactoryResetMessage = "Reset all settings to their factory defaults?";
        public const string Cancel_Button_Text = "Cancel";
        public const string ResettingToFactoryDefaultsMessage = "Resetting to factory defaults...";
        public const string FactoryResetPanelItem_PerformFactoryReset_Factory_Reset_Failed = "Factory Reset Failed";
    }
}
