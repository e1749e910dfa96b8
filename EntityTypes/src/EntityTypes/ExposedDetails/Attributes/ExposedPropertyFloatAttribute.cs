/*
 * Adds a clamp flag and a min/max range to the exposed-property attribute for float members; both
 * constructors pass the shared settings to the matching base constructor and then store the three
 * range values.
 */
using System;

namespace EntityTypes.ExposedDetails.Attributes
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class ExposedPropertyFloatAttribute : ExposedPropertyAttribute
    {
        /// <summary>
        /// Both constructors assign all three values, so these initializers never show; min and max
        /// are stored as given, without comparing them.
        /// </summary>
        public bool IsClamped { get; private set; } = false;
        public float MinValue { get; private set; } = 0f;
        public float MaxValue { get; private set; } = 100f;

        public ExposedPropertyFloatAttribute(string name, bool isClamped, float minValue, float maxValue, bool isExpandable = false, bool convertFromEnumName = false) : base(name, isExpandable, convertFromEnumName)
        {
            IsClamped = isClamped;
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public ExposedPropertyFloatAttribute(string name, bool isClamped, float minValue, float maxValue, string customSetter, bool isExpandable = false, bool convertFromEnumName = false) : base(name, customSetter, isExpandable, convertFromEnumName)
        {
            IsClamped = isClamped;
            MinValue = minValue;
            MaxValue = maxValue;
        }
    }
}
