using ELBELIA.Alta.Views;
using System.Windows.Controls;

namespace ELBELIA.Devices.Plugin.H2.Views {
    public partial class DebugStreamingDiagnosticView : UserControl, IView {
        public DebugStreamingDiagnosticView() {
            InitializeComponent();
        }

        private void TextBox_TextChanged( object sender, TextChangedEventArgs e ) {
            TextBox textBox = ( TextBox ) sender;

            // Focusing first lets the caret and scroll position apply to the box the user sees, so
            // new streamed text stays in view.
            textBox.Focus();
            // Set the caret to the end of the text in the text box so that what we see
            // matches what the user will see if they select the box and press ctrl+a and
            // ctrl+c to copy the text
            textBox.CaretIndex = textBox.Text.Length;
            textBox.ScrollToEnd();
        }

        private void UserControl_Loaded( object sender, System.Windows.RoutedEventArgs e ) {
            // Make the containing DiagnosticsView ScrollViewer not scroll. Expand this when it is loaded so that it
            // fills up the visible area
            ScrollViewer parent = FindParentScrollViewer( this );
            // The view may be hosted without any enclosing ScrollViewer, in which case nothing is
            // changed.
            if ( parent != null ) {
                parent.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            }
        }

        private static ScrollViewer FindParentScrollViewer( System.Windows.FrameworkElement view ) {
            // Walks up the logical tree, falling back to the templated parent when an element has
            // no logical parent. It returns null when the top is reached without finding a
            // ScrollViewer.
            while ( true ) {
                if ( view == null ) {
                    return null;
                }

                if ( view is ScrollViewer ) {
                    return view as ScrollViewer;
                }

                if ( view.Parent == null && view.TemplatedParent != null ) {
                    view = view.TemplatedParent as System.Windows.FrameworkElement;
                } else {
                    view = view.Parent as System.Windows.FrameworkElement;
                }
            }
        }
    }
}
