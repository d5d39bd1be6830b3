/*
 * Mirrors a Tpdo4Command's accumulated debug text into the bindable ConsoleText property, trimmed
 * to its newest 10000 characters. The constructor subscribes to DebugStreamDataReceived and then
 * fills the text once. Each event rereads the module's whole DebugText. Cleanup unsubscribes, so
 * the module no longer references this view model.
 */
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
        /// Character cap for ConsoleText.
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
            // Subscribing before the first fill means text arriving between these two steps still
            // triggers a reread.
            _module.DebugStreamDataReceived += ModuleOnDebugStreamDataReceived;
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
            _module.DebugStreamDataReceived -= ModuleOnDebugStreamDataReceived;
        }

        /// <summary>
        /// Refreshes the buffer each time the module receives debug bytes.
        /// </summary>
        private void ModuleOnDebugStreamDataReceived(object sender, byte[] bytes)
        {
            UpdateBuffer();
        }

        private void UpdateBuffer()
        {
            string text = _module.DebugText;
            // Keeps the tail so the newest output stays visible; for example, 12000 characters
            // gives Substring(2000), keeping characters 2000 through 11999.
            ConsoleText = text.Length > MaxBufferSize ? text.Substring(text.Length - MaxBufferSize) : text;
        }

        #endregion Methods
    }
}
