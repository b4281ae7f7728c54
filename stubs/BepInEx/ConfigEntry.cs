// Stand-in for BepInEx's settings: an entry's value, kept inside its acceptable range, raising SettingChanged when it changes.
using System;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }

        protected ConfigEntryBase(ConfigDefinition definition, Type settingType, ConfigDescription description)
        {
            Definition = definition;
            SettingType = settingType;
            Description = description;
            if (description.AcceptableValues != null && description.AcceptableValues.ValueType != settingType)
            {
                throw new ArgumentException($"{definition}: acceptable values of {description.AcceptableValues.ValueType.Name} for a {settingType.Name} setting");
            }
        }

        public abstract object BoxedValue { get; set; }

        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(definition, typeof(T), description)
        {
            m_value = (T)ClampValue(defaultValue);
        }

        public T Value
        {
            get => m_value;
            set
            {
                T clamped = (T)ClampValue(value);
                if (Equals(clamped, m_value)) return;
                m_value = clamped;
                // Only this entry's own SettingChanged fires and nothing is saved, whereas in
                // BepInEx a change also raises the ConfigFile's SettingChanged and by default
                // saves the file.
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigDescription
    {
        internal static readonly ConfigDescription Empty = new ConfigDescription(string.Empty);

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }

        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            // Equal bounds pass here, as in 5 to 5, whereas BepInEx's AcceptableValueRange throws
            // unless minValue is below maxValue.
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue is below minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }
}
