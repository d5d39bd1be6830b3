/*
 * Builds the actuator diagnostics page, creating a new actuator controls view and view model each
 * time View is read. Every view model it creates is kept in a list, so that Cleanup can call
 * Cleanup on each of them when the diagnostics host tears the page down. The constructor rejects a
 * null view factory, plot collector or actuator list. The application services argument is stored
 * without a check and handed to each new view model.
 */
using System;
using System.Collections.Generic;
using ELBELIA.Alta;
using ELBELIA.Alta.Views;
using ELBELIA.Devices;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.Plugin.H2.Views;
using ELBELIA.Plugins.Services;
using StrawWeightPlugin.ViewModels;
using StrawWeightPlugin.Views;

namespace StrawWeightPlugin
{
    /// <summary>
    ///     Concrete class for providing actuator diagnostic views
    /// </summary>
    public class ActuatorDiagnosticsViewProvider : DiagnosticViewProvider
    {
        private readonly IEnumerable<IActuator> _actuators;
        private readonly IApplicationServiceProvider _applicationServices;
        private readonly IPlotCollector _plotCollector;
        private readonly IViewFactory _viewFactory;

        /// <summary>
        /// Holds each view model made by CreateView, so that Cleanup can reach all of them,
        /// including ones from earlier reads of View.
        /// </summary>
        private readonly List<ActuatorControlsViewModel> _viewModels = new List<ActuatorControlsViewModel>();

        public ActuatorDiagnosticsViewProvider(IViewFactory                viewFactory, IPlotCollector plotCollector, IEnumerable<IActuator> actuators,
                                               IApplicationServiceProvider applicationServices)
        {
            // Only three of the four arguments are checked, and applicationServices may be null
            // here.
            if(viewFactory == null)
            {
                throw new ArgumentNullException(nameof(viewFactory));
            }

            if(plotCollector == null)
            {
                throw new ArgumentNullException(nameof(plotCollector));
            }

            if(actuators == null)
            {
                throw new ArgumentNullException(nameof(actuators));
            }

            _viewFactory = viewFactory;
            _plotCollector = plotCollector;
            _actuators = actuators;
            _applicationServices = applicationServices;
        }

        #region Overrides of DiagnosticViewProvider

        /// <summary>
        ///     Retrieves the plugged in view
        /// </summary>
        public override IView View => CreateView();

        /// <summary>
        ///     gets the button icon
        /// </summary>
        public override ButtonIcons Icon => ButtonIcons.Actuators;

        /// <summary>
        ///     gets the display name
        /// </summary>
        public override string DisplayName => ELBELIA.Alta.Properties.Resource.DiagnosticsViewModel_CreateCategoriesGridForSelectedDevice_Actuators;

        /// <summary>
        ///     gets the sort order
        /// </summary>
        public override int SortOrder => 9;

        /// <summary>
        /// A plain stored flag; nothing in this class reads it.
        /// </summary>
        public override bool IsAdvancedEnabled { get; set; }

        /// <summary>
        ///     Cleanup view models
        /// </summary>
        public override void Cleanup() {
            // Runs over every view model created since construction, not only the one behind the
            // current view.
            foreach ( ActuatorControlsViewModel viewModel in _viewModels ) {
                viewModel.Cleanup();
            }
        }

        #endregion Overrides of DiagnosticViewProvider

        /// <summary>
        ///     Creates the view for the Actuator controls
        /// </summary>
        private IView CreateView() {

            // Because View calls this on every read, two reads produce two separate views, each
            // with its own view model.
            IView view         = _viewFactory.GetView<ActuatorControlsView>();

            // Each view model gets the same shared plot collector and actuator list.
            var viewModel = new ActuatorControlsViewModel( _plotCollector, _actuators, _applicationServices );

            _viewModels.Add( viewModel );

            // The view model becomes the DataContext, so the view's bindings resolve against the
            // actuator controls model.
            view.DataContext = viewModel;
            return view;
        }
    }
}
