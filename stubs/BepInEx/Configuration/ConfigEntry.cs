// Stand-in for BepInEx's ConfigEntryBase and ConfigEntry<T>: one bound setting that holds its value and tells listeners when it changes.
using System;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("AcceptableValues of " + definition + " are for another type than the setting");
            DefaultValue = ClampValue(defaultValue);
        }

        public ConfigFile ConfigFile { get; }

        public ConfigDefinition Definition { get; }

        public ConfigDescription Description { get; }

        public Type SettingType { get; }

        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue()
        {
            return TypeConverter.ToText(BoxedValue);
        }

        public void SetSerializedValue(string value)
        {
            // Text that cannot be parsed throws here; BepInEx instead logs a warning and leaves
            // the value as it was.
            BoxedValue = TypeConverter.FromText(value, SettingType);
        }

        protected object ClampValue(object value)
        {
            return Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        }

        protected void OnSettingChanged(object sender)
        {
            ConfigFile.OnSettingChanged(sender, this);
        }

        internal abstract void RaiseOwnSettingChanged(object sender);

        // Takes a value read from the file while binding, without announcing a change.
        internal abstract void SetSerializedValueQuiet(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            typedValue = (T)DefaultValue;
        }

        public event EventHandler SettingChanged;

        // Setting a value clamps it to the acceptable values; only a real change is announced.
        public T Value
        {
            get { return typedValue; }
            set
            {
                T clamped = (T)ClampValue(value);
                if (Equals(typedValue, clamped)) return;
                typedValue = clamped;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }

        internal override void SetSerializedValueQuiet(string value)
        {
            typedValue = (T)ClampValue(TypeConverter.FromText(value, SettingType));
        }

        internal override void RaiseOwnSettingChanged(object sender)
        {
            // BepInEx passes the file's SettingChangedEventArgs to this event; this stub passes
            // EventArgs.Empty, so a handler cannot cast the args to find the changed setting.
            SettingChanged?.Invoke(sender, EventArgs.Empty);
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }
}
