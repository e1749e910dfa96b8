using System;
using System.Globalization;

namespace EntityTypes.ExposedDetails.Attributes
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class ExposedPropertyAttribute : Attribute
    {
        public string name { get; private set; }
        /// <summary>
        /// The setter is protected so ExposedPropertyListAttribute can set this after calling the
        /// base constructor.
        /// </summary>
        public bool isExpandable { get; protected set; } = false;
        public string customSetter { get; set; } = null;

        public ExposedPropertyAttribute(string name, bool isExpandable = false, bool convertFromEnumName = false)
        {
            this.name = convertFromEnumName ? ConvertEnumNameToDisplayName(name) : name;
            this.isExpandable = isExpandable;
        }

        public ExposedPropertyAttribute(string name, string customSetter, bool isExpandable = false, bool convertFromEnumName = false) 
            : this (name, isExpandable, convertFromEnumName)
        {
            this.customSetter = customSetter;
        }
        
        /// <summary>
        /// Lower-casing first is needed because ToTitleCase leaves all-caps words unchanged.
        /// "MAX_SPEED" becomes "Max Speed", and the single letter "x" becomes "X". The current
        /// culture's casing rules apply.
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
