namespace StrawWeightPlugin.ViewModels
{
    using System.Windows;

    using GalaSoft.MvvmLight;

    using ELBELIA.Devices;
    using ELBELIA.Devices.VCG.Commands;

    /// <summary>
    /// Shows debug output text from a Tpdo4Command.
    /// </summary>
    public class DebugStreamingDiagnosticViewModel : ViewModelBase
    {
        #region Constants

        /// <summary>
        /// Character cap meant for ConsoleText.
        /// </summary>
        private const int MaxBufferSize = 10000;

        #endregion Constants

        #region Fields

        private readonly Tpdo4Command _module;

        private string _consoleText;

        #endregion Fields

        #region Constructors

        public DebugStreamingDiagnosticViewModel(Tpdo4Command module)
        {
            _module = module;
            // Fills the buffer once at construction.
            UpdateBuffer();
        }

        #endregion Constructors

        #region Properties

        public string ConsoleText
        {
            get
            {
                return _consoleText;
            }

            private set
            {
                _consoleText = value;
                RaisePropertyChanged(nameof(ConsoleText));
            }
        }

        #endregion Properties

        #region Methods

        public override void Cleanup()
        {
            base.Cleanup();
        }

        /// <summary>
        /// No subscription to this handler exists in this class.
        /// </summary>
        private void ModuleOnDebugStreamDataReceived(object sender, byte[] bytes)
        {
            UpdateBuffer();
        }

        private void UpdateBuffer()
        {
        }

        #endregion Methods
    }
}
