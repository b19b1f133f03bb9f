// Stand-in for the mod loader (BepInEx): the allowed-value rules of a setting, `AcceptableValueBase`,
// `AcceptableValueRange<T>` (clamps into [min, max]) and `AcceptableValueList<T>` (one of a list).
using System;
using System.Linq;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Clamp, IsValid and ToDescriptionString are internal in this stub, whereas BepInEx declares
    /// them public.
    /// </summary>
    public abstract class AcceptableValueBase
    {
        /// <summary>The nearest allowed value.</summary>
        internal abstract object Clamp(object value);

        internal abstract bool IsValid(object value);

        /// <summary>The comment line written above the setting in the .cfg file.</summary>
        internal abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            // Equal bounds are accepted here, unlike BepInEx, which throws unless the minimum is
            // below the maximum.
            if (maxValue.CompareTo(minValue) < 0)
                throw new ArgumentException("The largest value is smaller than the smallest one.", nameof(maxValue));
            MinValue = minValue;
            MaxValue = maxValue;
        }

        internal T MinValue { get; }

        internal T MaxValue { get; }

        internal override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        internal override bool IsValid(object value)
        {
            return MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        }

        internal override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + TypeConverters.ToText(MinValue, typeof(T))
                + " to " + TypeConverters.ToText(MaxValue, typeof(T));
        }
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues)
        {
            if (acceptableValues == null) throw new ArgumentNullException(nameof(acceptableValues));
            if (acceptableValues.Length == 0) throw new ArgumentException("At least one value is needed.", nameof(acceptableValues));
            AcceptableValues = acceptableValues;
        }

        internal T[] AcceptableValues { get; }

        // A value outside the list becomes the list's first value.
        internal override object Clamp(object value)
        {
            return IsValid(value) ? value : AcceptableValues[0];
        }

        internal override bool IsValid(object value)
        {
            return value is T v && AcceptableValues.Any(a => a.Equals(v));
        }

        internal override string ToDescriptionString()
        {
            return "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(v => TypeConverters.ToText(v, typeof(T))));
        }
    }
}
