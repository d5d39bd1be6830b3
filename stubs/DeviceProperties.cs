// Stand-in for the maker's device framework, ELBELIA.Devices: device properties, settings and
// validators. A numeric validator holds a setting to its range.
using System;
using System.Collections.Generic;
using System.Globalization;
using JS.Common.Units;

namespace ELBELIA.Devices.DeviceProperties
{
    public interface IDeviceProperty
    {
        string Name { get; }

        string DisplayName { get; }
    }

    public interface IDataSourceProperty : IDeviceProperty
    {
        bool IsDataSource { get; }

        IList<IDeviceProperty> Dependencies { get; }
    }

    internal interface IDeviceSetting
    {
        string Name { get; }

        string DisplayValue { get; }

        void Load(string text);
    }

    public interface ISettingsProvider
    {
    }

    public interface IInfoProvider
    {
    }

    public class DiagnosticLogger
    {
        public DiagnosticLogger(string fileName)
        {
        }
    }

    public interface IPropertyValueValidator
    {
        bool IsValid(object value);
    }

    public class NumericPropertyValueValidator : IPropertyValueValidator
    {
        public NumericPropertyValueValidator(int minimumValue, int maximumValue)
        {
            MinimumValue = minimumValue;
            MaximumValue = maximumValue;
        }

        public int MinimumValue { get; }

        public int MaximumValue { get; }

        public int IncrementSize { get; set; } = 1;

        public bool IsValid(object value)
        {
            double number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            return number >= MinimumValue && number <= MaximumValue;
        }
    }

    public class NumericValueFormatter
    {
    }

    public class DevicePropertyUnits
    {
        public DevicePropertyUnits(Unit unit)
        {
        }
    }

    public class DevicePropertyMetadata
    {
        public DevicePropertyMetadata(string displayName)
        {
            DisplayName = displayName;
        }

        public string DisplayName { get; }
    }

    public class DevicePropertyValueMetadata
    {
        public DevicePropertyValueMetadata(IPropertyValueValidator validator, NumericValueFormatter formatter, DevicePropertyUnits units)
        {
            Validator = validator;
        }

        public IPropertyValueValidator Validator { get; }
    }

    public class DeviceProperty<T> : IDataSourceProperty
    {
        public DeviceProperty(string name, string displayName = null, IPropertyValueValidator validator = null, T value = default(T))
        {
            Name = name;
            DisplayName = displayName ?? name;
            Validator = validator;
            Value = value;
        }

        public event EventHandler<DevicePropertyChangedEventArgs<T>> ValueChanged;

        public string Name { get; }

        public string DisplayName { get; }

        public IPropertyValueValidator Validator { get; }

        public T Value { get; private set; }

        public bool IsDataSource { get; private set; }

        public IList<IDeviceProperty> Dependencies { get; } = new List<IDeviceProperty>();

        /// <summary>Sets the value unless the validator refuses it.</summary>
        public bool SetValue(T value)
        {
            if (Validator != null && !Validator.IsValid(value))
            {
                return false;
            }

            T oldValue = Value;
            Value = value;
            if (!EqualityComparer<T>.Default.Equals(oldValue, value))
            {
                ValueChanged?.Invoke(this, new DevicePropertyChangedEventArgs<T>(value));
            }

            return true;
        }

        public DeviceProperty<T> AsDataSource()
        {
            IsDataSource = true;
            return this;
        }

        public void AsDependency(IDataSourceProperty dataSource) => dataSource.Dependencies.Add(this);
    }

    public class DeviceSetting<T> : DeviceProperty<T>, IDeviceSetting
    {
        public DeviceSetting(string name, string displayName = null, IPropertyValueValidator validator = null, T value = default(T))
            : base(name, displayName, validator, value)
        {
        }

        public bool Advanced { get; set; }

        public string DisplayValue => Convert.ToString(Value, CultureInfo.InvariantCulture);

        void IDeviceSetting.Load(string text)
        {
            object value = typeof(T).IsEnum ? Enum.Parse(typeof(T), text) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            SetValue((T)value);
        }
    }

    public static class ComponentContainer
    {
        public static DeviceProperty<T> CreateProperty<T>(string name, DevicePropertyMetadata metadata, DevicePropertyValueMetadata valueMetadata) =>
            new DeviceProperty<T>(name, metadata.DisplayName, valueMetadata.Validator);
    }

    public class DevicePropertyTranslationEventArgs : EventArgs
    {
        public DevicePropertyTranslationEventArgs(IDeviceProperty deviceProperty)
        {
            DeviceProperty = deviceProperty;
            Name = deviceProperty.Name;
            DisplayName = deviceProperty.DisplayName;
        }

        public IDeviceProperty DeviceProperty { get; }

        public string Name { get; set; }

        public string DisplayName { get; set; }

        public bool Handled { get; set; }
    }
}

namespace ELBELIA.Devices
{
    public class DevicePropertyChangedEventArgs<T> : EventArgs
    {
        public DevicePropertyChangedEventArgs(T newValue)
        {
            NewValue = newValue;
        }

        public T NewValue { get; }
    }
}
