// Stand-in for the host application: its UI framework (ELBELIA.Alta) and plug-in API
// (ELBELIA.Plugins). The host's WPF views are not rebuilt; these types let the plug-in's code run.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using ELBELIA.Alta.Setup;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Alta.Views;
using ELBELIA.Devices;
using ELBELIA.Devices.Calibration;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.VCG;
using ELBELIA.Plugins.Services;
using JS.Common.Logging;

namespace ELBELIA.Alta
{
    public interface IApplicationServiceProvider
    {
        T GetService<T>();

        ILogger GetLogger(string name);

        void InvalidateCommandManager();
    }

    public interface IApplicationSettingsProvider
    {
        object GetValue(string name);
    }

    /// <summary>The host's services: the device logger provider, the cycle button and loggers, and what else the host registers.</summary>
    public class ApplicationServiceProvider : IApplicationServiceProvider
    {
        private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

        public ApplicationServiceProvider()
        {
            Register<IDeviceLoggerProvider>(DefaultLoggerProvider.Default);
            Register<ICycleButtonStateMachine>(new CycleButtonStateMachine());
        }

        public void Register<T>(T service) => _services[typeof(T)] = service;

        public T GetService<T>() => _services.TryGetValue(typeof(T), out object service) ? (T)service : default(T);

        public ILogger GetLogger(string name) => new ConsoleLogger(name);

        /// <summary>WPF's CommandManager does not run here; nothing to requery.</summary>
        public void InvalidateCommandManager()
        {
        }
    }

    public class ApplicationSettingsProvider : IApplicationSettingsProvider
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public object GetValue(string name) => _values.TryGetValue(name, out object value) ? value : null;

        public void SetValue(string name, object value) => _values[name] = value;
    }

    public static class ApplicationExtensions
    {
        public static void BeginInvokeOnUI(this Application application, Action action) => application.Dispatcher.BeginInvoke(action);
    }
}

namespace ELBELIA.Alta.Messaging
{
    public static class TitleBarMessage
    {
        public static string TitleBarPostfix { get; set; }
    }
}

namespace ELBELIA.Alta.ViewModels
{
    public interface ICycleButtonStateMachine
    {
        event EventHandler<HandledEventArgs> PreviewClick;
    }

    public class CycleButtonStateMachine : ICycleButtonStateMachine
    {
        public event EventHandler<HandledEventArgs> PreviewClick;

        /// <summary>The user clicks the cycle button; returns whether the cycle goes ahead.</summary>
        public bool Click()
        {
            var e = new HandledEventArgs();
            PreviewClick?.Invoke(this, e);
            return !e.Handled;
        }
    }

    public static class ReservedApplicationSettings
    {
        public const string DeveloperModeEnabled = "DeveloperModeEnabled";

        public static bool GetDeveloperModeEnabled(IApplicationSettingsProvider settings) => settings?.GetValue(DeveloperModeEnabled) as bool? ?? false;
    }
}

namespace ELBELIA.Alta.Views
{
    public enum ButtonIcons
    {
        Actuators,
        DebugMode
    }

    public interface IView
    {
        object DataContext { get; set; }
    }

    public interface IViewFactory
    {
        IView GetView<T>() where T : IView;
    }

    public class ViewFactory : IViewFactory
    {
        public IView GetView<T>() where T : IView => Activator.CreateInstance<T>();
    }
}

namespace ELBELIA.Alta.Views.Converters
{
    public class CustomButtonIconEventArgs : EventArgs
    {
        public CustomButtonIconEventArgs(ButtonIcons icon)
        {
            Icon = icon;
        }

        public ButtonIcons Icon { get; }

        public object IconView { get; set; }
    }

    public static class ButtonIconConverter
    {
        public static event EventHandler<CustomButtonIconEventArgs> FindCustomIcon;

        /// <summary>The host asks the plug-ins for the view of an icon it does not hold.</summary>
        public static object FindIcon(ButtonIcons icon)
        {
            var e = new CustomButtonIconEventArgs(icon);
            FindCustomIcon?.Invoke(null, e);
            return e.IconView;
        }
    }
}

namespace ELBELIA.Alta.Views.Setup
{
    public class SettingDescriptionView : IView
    {
        public object DataContext { get; set; }

        public string Description { get; set; }

        public string Title { get; set; }

        public object Content { get; set; }
    }
}

namespace ELBELIA.Alta.Setup
{
    public interface ISettingPanelItem
    {
        string DisplayName { get; }

        bool IsVisible { get; }
    }

    public interface IOrderedSettingPanelProvider
    {
        event EventHandler SettingsChanged;

        string DisplayName { get; }

        string ImagePath { get; }

        ISettingsProvider SettingsProvider { get; }

        IInfoProvider InfoProvider { get; }

        IList<ISettingPanelItem> PanelItems { get; }

        int Order { get; }

        object Icon { get; }

        bool IsVisible { get; }

        IEnumerable<IconButtonViewModel> Buttons { get; }

        void Cleanup();
    }

    public class IconButtonViewModel
    {
        public ICommand Command { get; set; }

        public string DisplayName { get; set; }

        public bool IsBusy { get; set; }

        public virtual void Cleanup()
        {
        }
    }
}

namespace ELBELIA.Alta.ViewModels.Setup
{
    public abstract class SettingPanelItem : ISettingPanelItem
    {
        protected SettingPanelItem(IViewFactory viewFactory, ILogger logger)
        {
            ViewFactory = viewFactory;
            Logger = logger;
        }

        public abstract string DisplayName { get; }

        public virtual bool IsVisible => true;

        public virtual bool HasChildren => false;

        protected IViewFactory ViewFactory { get; }

        protected ILogger Logger { get; }

        protected virtual IList<ISettingPanelItem> GetChildren() => null;

        protected virtual object OnCreateView() => null;
    }

    public class CalibrationSetupGroup : SettingPanelItem
    {
        public CalibrationSetupGroup(ICalibratorProvider calibratorProvider, VCGDevice device, object descriptionProvider, IViewFactory viewFactory, ILogger logger)
            : base(viewFactory, logger)
        {
            CalibratorProvider = calibratorProvider;
        }

        public ICalibratorProvider CalibratorProvider { get; }

        public override string DisplayName => "Calibration";
    }

    public class FirmwareListItem : SettingPanelItem
    {
        public FirmwareListItem(VCGDevice device, VCGDevice firmwareDevice, IViewFactory viewFactory, ILogger logger)
            : base(viewFactory, logger)
        {
        }

        public override string DisplayName => "Firmware";
    }
}

namespace ELBELIA.Devices.Calibration
{
    public interface ICalibrator
    {
    }

    public interface ICalibratorProvider
    {
        IList<ICalibrator> Calibrators { get; }

        bool IsDiagnosticsEnabled { get; set; }
    }
}

namespace ELBELIA.Devices.VCG.Calibration
{
    public class GatewaySlopeAndMotionCalibrator : ICalibrator
    {
        public GatewaySlopeAndMotionCalibrator(IVCGDevice device)
        {
        }
    }
}

namespace ELBELIA.Plugins
{
    using ELBELIA.Alta;

    public class PluginConfiguration
    {
        public IApplicationServiceProvider ApplicationServiceProvider { get; set; }

        public string ConfigurationRoot { get; set; }

        public string PluginRoot { get; set; }
    }

    public interface IPluginCreator
    {
        IReadOnlyDictionary<string, object> ConfigurationData { get; }

        IEnableable CreatePlugin(PluginConfiguration configuration);

        void RegisterServices(IPluginServiceRegistrar serviceRegistrar);

        void DestroyPlugin();
    }

    public class DiagnosticCategory
    {
        public DiagnosticCategory(string categoryName)
        {
            CategoryName = categoryName;
        }

        public string CategoryName { get; }
    }

    /// <summary>A device's diagnostics page; the host sets its application services, view factory and categories.</summary>
    public abstract class CustomDiagnosticsProvider
    {
        protected CustomDiagnosticsProvider(IVCGDevice device)
        {
        }

        public IApplicationServiceProvider ApplicationServices { get; set; }

        public IViewFactory ViewFactory { get; set; }

        public IList<DiagnosticCategory> Diagnostics { get; } = new List<DiagnosticCategory>();

        public abstract IReadOnlyList<IDiagnosticViewProvider> CustomCategoryViews { get; }

        public abstract IReadOnlyDictionary<string, IList<DiagnosticViewProvider>> CustomGroupViews { get; }

        public abstract IReadOnlyList<IconButtonViewModel> DiagnosticsButtons { get; }

        public abstract string DisplayName { get; }

        public abstract void DestroyViews();
    }
}

namespace ELBELIA.Plugins.Hosting
{
    public interface IPluginHost
    {
    }

    public interface IHarvestScreenManager
    {
    }
}

namespace ELBELIA.Plugins.Services
{
    using ELBELIA.Alta;
    using ELBELIA.Plugins.Hosting;

    public interface IPluginServiceRegistrar
    {
        void RegisterService(object service);
    }

    public interface IHarvestService
    {
        IEnumerable<HarvestButton> HarvestButtons { get; }

        void OnEnterHarvest(IPluginHost pluginHost, IHarvestScreenManager manager, IApplicationServiceProvider serviceProvider);

        void OnExitHarvest();
    }

    public abstract class HarvestButton
    {
        public ButtonIcons Icon { get; protected set; }

        public int SortOrder { get; protected set; }

        public bool IsBusy { get; set; }

        public bool IsSelected { get; set; }

        public abstract bool IsExclusiveSelection { get; }

        public abstract bool IsHarvestScreenRequester { get; }

        public abstract string Name { get; }

        /// <summary>The user clicks the button on the harvest screen.</summary>
        public void Click()
        {
            if (CanClick())
            {
                OnClick();
            }
        }

        protected abstract bool CanClick();

        protected abstract void OnClick();
    }

    public interface IDiagnosticViewProvider
    {
        IView View { get; }

        ButtonIcons Icon { get; }

        string DisplayName { get; }

        int SortOrder { get; }

        bool IsAdvancedEnabled { get; set; }

        void Cleanup();
    }

    public abstract class DiagnosticViewProvider : IDiagnosticViewProvider
    {
        public abstract IView View { get; }

        public abstract ButtonIcons Icon { get; }

        public abstract string DisplayName { get; }

        public abstract int SortOrder { get; }

        public abstract bool IsAdvancedEnabled { get; set; }

        public abstract void Cleanup();
    }
}
