using System.Collections.Generic;
using System.Windows;
using ELBELIA.Alta.Views;
using ELBELIA.Devices.Plugin.H2.Views;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Plugins.Hosting;
using ELBELIA.Plugins.Services;
using StrawWeightPlugin.ViewModels;

namespace StrawWeightPlugin
{
    /// <summary>
    ///     Concrete class for providing debug streaming views
    /// </summary>
    public class DebugStreamingDiagnosticViewProvider : DiagnosticViewProvider {
        private readonly Tpdo4Command _module;
        private readonly IViewFactory _viewFactory;

        private readonly List<DebugStreamingDiagnosticViewModel> _viewModels = new List<DebugStreamingDiagnosticViewModel>();

        public DebugStreamingDiagnosticViewProvider( IViewFactory viewFactory, Tpdo4Command module ) {
            _module = module;
            _viewFactory = viewFactory;
        }

        #region Overrides of DiagnosticViewProvider

        /// <summary>
        ///     Retrieves the plugged in view
        /// </summary>
        public override IView View => CreateView();

        /// <summary>
        ///     gets the button icon
        /// </summary>
        public override ButtonIcons Icon => ButtonIcons.DebugMode;


        // need to use string here: resource has too-broad visibility
        public override string DisplayName => "Debug";

        /// <summary>
        ///     gets the sort order
        /// </summary>
        public override int SortOrder => 10;

        public override bool IsAdvancedEnabled { get; set; }

        /// <summary>
        ///     Cleans up the view model used by the diagnostic view
        /// </summary>
        public override void Cleanup() {
            // Cleanup runs on every view model ever created through View, including ones whose
            // views are already gone.
            foreach ( DebugStreamingDiagnosticViewModel viewModel in _viewModels ) {
                viewModel.Cleanup();
            }
        }

        #endregion Overrides of DiagnosticViewProvider

        /// <summary>
        ///     Creates the view for the Debug streaming buttons
        /// </summary>
        private IView CreateView() {
            // Each View access builds a new view model, so every one is kept for Cleanup. The list
            // only grows and is never cleared.
            var viewModel = new DebugStreamingDiagnosticViewModel( _module );
            _viewModels.Add( viewModel );

            // The factory result is assumed non-null and to accept a DataContext.
            IView view = _viewFactory.GetView<DebugStreamingDiagnosticView>();
            view.DataContext = viewModel;
            return view;
        }
    }
}
