/*
 * Attribute placed on fields or properties to describe how they are shown and edited: a display
 * name plus flags and an optional setter method name, all fixed when the attribute is constructed.
 * The shorter constructors chain into the full one, and the name can be turned from an enum-style
 * identifier into title case.
 */
using System;
using System.Globalization;

namespace EntityTypes.ExposedDetails.Attributes
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class ExposedPropertyAttribute : Attribute
    {
        public string name { get; private set; }
        /// <summary>
        /// The setter is protected so subclasses can overwrite the value after the base constructor
        /// has run.
        /// </summary>
        public bool isExpandable { get; protected set; } = false;
        public string customSetter { get; set; } = null;
        public bool isDynamic { get; private set; } = false;
        public bool isReadOnly { get; private set; } = false;
        public bool editable { get; private set; } = true;
        public bool writable { get; private set; } = true;
        public bool mergeData { get; private set; } = true;
        public bool active { get; private set; } = true;

        /// <summary>
        /// isTitled shows the name as a title, like convertFromEnumName; setter names the
        /// custom setter method.
        /// </summary>
        public ExposedPropertyAttribute(string name, bool isExpandable = false, bool convertFromEnumName = false, bool isTitled = false,
            bool isDynamic = false, bool isReadOnly = false, bool editable = true, bool writable = true, bool mergeData = true, bool active = true, string setter = null)
        {
            // Either flag sends the name through the conversion; otherwise it is kept exactly as
            // given.
            this.name = convertFromEnumName || isTitled ? ConvertEnumNameToDisplayName(name) : name;
            this.isExpandable = isExpandable;
            this.isDynamic = isDynamic;
            this.isReadOnly = isReadOnly;
            this.editable = editable;
            this.writable = writable;
            this.mergeData = mergeData;
            this.active = active;
            customSetter = setter;
        }

        public ExposedPropertyAttribute(string label) : this(label, false)
        {
        }

        public ExposedPropertyAttribute(string name, string customSetter, bool isExpandable = false, bool convertFromEnumName = false) 
            : this (name, isExpandable, convertFromEnumName)
        {
            // The chained call passes no setter, so customSetter is null until this line sets it.
            this.customSetter = customSetter;
        }
        
        /// <summary>
        /// Example: "LEFT_HAND" becomes "left hand" and then "Left Hand"; a one-letter name such as
        /// "x" is only upper-cased to "X". Title casing uses the current culture, so results can
        /// differ between cultures.
        /// </summary>
        private static string ConvertEnumNameToDisplayName(string enumName)
        {
            if (enumName == null)
                return null;
            if (enumName.Length > 1)
            {
                string noUnderscores = enumName.Replace('_', ' ').ToLower();
                return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(noUnderscores);
            }
            return enumName.ToUpper();
        }
    }
}
