// Plain stand-in for BepInEx.Configuration's entries, definitions, descriptions, acceptable values
// and value conversion: only what the plugin calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Section and key are taken as given. BepInEx throws ArgumentException for ones with
        /// characters such as '=', '[', ']' or newlines, or with leading or trailing whitespace.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }

        public string Key { get; }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && string.Equals(Section, other.Section, StringComparison.Ordinal)
                && string.Equals(Key, other.Key, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ConfigDefinition);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Section, Key);
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues, params object[] tags)
        {
            // A null description becomes an empty string here, where BepInEx throws
            // ArgumentNullException.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        internal string Description { get; }

        internal AcceptableValueBase AcceptableValues { get; }

        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        // Brings a value into the accepted set.
        internal abstract object Clamp(object value);

        // The "# Acceptable ..." comment line written by ConfigFile.Save.
        internal abstract string DescribeForFile(Type settingType);
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        private readonly T[] _values;

        public AcceptableValueList(params T[] acceptableValues)
        {
            if (acceptableValues == null || acceptableValues.Length == 0)
            {
                throw new ArgumentException("At least one acceptable value is needed.", nameof(acceptableValues));
            }
            _values = acceptableValues;
        }

        // A value outside the list becomes the first one.
        internal override object Clamp(object value)
        {
            return Array.IndexOf(_values, (T)value) >= 0 ? value : _values[0];
        }

        internal override string DescribeForFile(Type settingType)
        {
            string[] names = new string[_values.Length];
            for (int i = 0; i < names.Length; i++)
            {
                names[i] = TomlTypeConverter.ConvertToString(_values[i], settingType);
            }
            return "# Acceptable values: " + string.Join(", ", names);
        }
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min;
        private readonly T _max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (minValue.CompareTo(maxValue) > 0)
            {
                throw new ArgumentException("minValue is above maxValue.");
            }
            _min = minValue;
            _max = maxValue;
        }

        internal override object Clamp(object value)
        {
            if (_min.CompareTo(value) > 0)
            {
                return _min;
            }
            if (_max.CompareTo(value) < 0)
            {
                return _max;
            }
            return value;
        }

        internal override string DescribeForFile(Type settingType)
        {
            return "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(_min, settingType)
                + " to " + TomlTypeConverter.ConvertToString(_max, settingType);
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        internal SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        internal ConfigFile ConfigFile { get; }

        public ConfigDefinition Definition { get; }

        public ConfigDescription Description { get; }

        public Type SettingType { get; }

        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue()
        {
            return TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        }

        // Throws on a string that doesn't parse as SettingType.
        public void SetSerializedValue(string value)
        {
            // BepInEx catches the parse failure, logs a warning and keeps the old value; this stub
            // lets the exception through.
            BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, T value, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = Clamp(value);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get
            {
                return _value;
            }
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(_value, value))
                {
                    return;
                }
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }

        private T Clamp(T value)
        {
            AcceptableValueBase acceptable = Description.AcceptableValues;
            return acceptable == null ? value : (T)acceptable.Clamp(value);
        }
    }

    // Turns setting values into the strings of the .cfg file and back.
    internal static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type type)
        {
            if (type == typeof(bool))
            {
                return (bool)value ? "true" : "false";
            }
            if (type == typeof(int))
            {
                return ((int)value).ToString(CultureInfo.InvariantCulture);
            }
            if (type == typeof(float))
            {
                return ((float)value).ToString(CultureInfo.InvariantCulture);
            }
            // Strings are written and read unchanged here, while BepInEx escapes backslashes,
            // quotes and newlines on write and unescapes them on read.
            if (type == typeof(string))
            {
                return (string)value ?? "";
            }
            if (type.IsEnum)
            {
                return value.ToString();
            }
            if (type == typeof(Color))
            {
                Color c = (Color)value;
                return ToByte(c.r).ToString("X2") + ToByte(c.g).ToString("X2") + ToByte(c.b).ToString("X2") + ToByte(c.a).ToString("X2");
            }
            throw new NotSupportedException("No conversion for " + type.FullName);
        }

        public static object ConvertToValue(string text, Type type)
        {
            if (text == null)
            {
                throw new ArgumentNullException(nameof(text));
            }
            if (type == typeof(bool))
            {
                return bool.Parse(text.Trim());
            }
            if (type == typeof(int))
            {
                return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            }
            if (type == typeof(float))
            {
                return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            if (type == typeof(string))
            {
                return text;
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text.Trim(), true);
            }
            if (type == typeof(Color))
            {
                // RRGGBB or RRGGBBAA, with or without a leading '#'.
                string hex = text.Trim().TrimStart('#');
                if (hex.Length != 6 && hex.Length != 8)
                {
                    throw new FormatException("Not a colour: " + text);
                }
                float[] channels = { 1f, 1f, 1f, 1f };
                for (int i = 0; i < hex.Length / 2; i++)
                {
                    channels[i] = byte.Parse(hex.Substring(i * 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture) / 255f;
                }
                return new Color(channels[0], channels[1], channels[2], channels[3]);
            }
            throw new NotSupportedException("No conversion for " + type.FullName);
        }

        private static int ToByte(float channel)
        {
            return (int)Math.Round(Math.Clamp(channel, 0f, 1f) * 255f);
        }
    }
}
