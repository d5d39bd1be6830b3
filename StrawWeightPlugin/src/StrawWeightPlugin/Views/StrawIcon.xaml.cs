namespace StrawWeightPlugin.Views
{
    using System.Windows.Controls;

    using ELBELIA.Alta.Views;

    /// <summary>
    /// Interaction logic for StrawIcon.xaml
    /// </summary>
    public partial class StrawIcon : UserControl
    {
        #region Constants

        /// <summary>
        /// The id of the icon shown by this control.
        /// </summary>
        public const int IconId = 21335;

        #endregion Constants

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="StrawIcon"/> class.
        /// </summary>
        public StrawIcon()
        {
            // Loads the XAML content; IconId is a constant, so Icon needs no instance.
            this.InitializeComponent();
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// The <see cref="ButtonIcons"/> index that corresponds to this control's icon.
        /// </summary>
        public static ButtonIcons Icon => (ButtonIcons)IconId;

        #endregion Properties
    }
}
