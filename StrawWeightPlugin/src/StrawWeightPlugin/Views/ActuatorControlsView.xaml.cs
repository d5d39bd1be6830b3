/*
 * Code-behind for the actuator controls view, which only loads its markup and implements IView.
 */
namespace StrawWeightPlugin.Views
{
    using System.Windows.Controls;

    using ELBELIA.Alta.Views;

    /// <summary>
    /// Interaction logic for ActuatorControlsView.xaml
    /// </summary>
    public partial class ActuatorControlsView : UserControl, IView
    {
        public ActuatorControlsView()
        {
            InitializeComponent();
        }
    }
}
