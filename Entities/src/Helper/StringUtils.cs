/*
 * Provides string helpers in four groups. They build and split reference-qualified paths, turn
 * enum or identifier names into display text or snake_case, join lists for display, and parse
 * numbers leniently. The path helpers share a default '|' separator between a reference key and a
 * property path. Decimal parsing keeps a static cache of cloned invariant cultures, one per
 * separator, that later calls reuse.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Entities.Helper
{
    public static class StringUtils
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string Combine(string referenceKey, string path, char separator = '|')
        {
            // For example, Combine("MainTarget", "value") gives "MainTarget|value".
            return $"{referenceKey}{separator}{path}";
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsPathForReference(string path, string referenceKey, char separator = '|')
        {
            // Matching on the key plus the separator means key "Main" does not match the path
            // "MainTarget|x".
            return path.StartsWith($"{referenceKey}{separator}");
        }

        //full path is expected to be seperated by the seperator char "|"
        //ex: "MainTarget|this_value"
        //expect: MainTarget, this_value
        public static void SplitPath(string fullPath, out string reference, out string propertyPath, char separator = '|')
        {
            // Only the first two pieces are used, so "A|b|c" gives reference "A" and property path
            // "b".
            string[] pathSplit = fullPath.Split(separator);
            if (pathSplit.Length > 1)
            {
                //character reference
                reference = pathSplit[0];
                propertyPath = pathSplit[1];
            }
            else
            {
                //owning character
                reference = "*MainTarget*";
                // A path without a separator takes the fixed reference "*MainTarget*", with the
                // whole string as the property path.
                propertyPath = pathSplit[0];
            }
        }

        //converts an enum name like "PLEASE_LEAVE_ME"
        //to a display name "Please Leave Me"
        public static string ConvertEnumNameToDisplayName(string enumName)
        {
            // Null passes through and single-character names are just uppercased. Title-casing
            // uses the current culture, so the result can depend on culture settings.
            if (enumName == null)
                return null;
            else if (enumName.Length > 1)
            {
                // Lowercasing first matters, because ToTitleCase leaves all-caps words unchanged.
                // This step makes "PLEASE_LEAVE_ME" come out as "Please Leave Me".
                var loweredEnumName = enumName.Replace('_', ' ').ToLower();
                return System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(loweredEnumName);
            }
            else
                return enumName.ToUpper();
        }

        public static string CapitalizationCase(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return text;
            // Upper-cases the first character and lower-cases the rest: "hELLO wORLD" becomes
            // "Hello world".
            return text.Substring(0, 1).ToUpper() + text.Substring(1).ToLower();
        }

        public static string CleanCapitalizationCase(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return text;
            // Underscores become spaces before capitalizing, and trimming happens last. So "_abc"
            // capitalizes the leading space and yields "abc", not "Abc".
            text = text.Replace("_", " ");
            text = CapitalizationCase(text);
            text = text.Trim();
            return text;
        }

        public static string ToSnakeCase(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return text;

            // Reserves a little room beyond the input length for inserted underscores.
            var sb = new StringBuilder(text.Length + Math.Min(2, text.Length / 5));
            System.Globalization.UnicodeCategory? previousCategory = default;

            for (int currentIndex = 0; currentIndex < text.Length; currentIndex++)
            {
                char currentChar = text[currentIndex];
                // Existing underscores are kept and clear the previous category, so no second
                // underscore is added right after one.
                if (currentChar == '_')
                {
                    sb.Append('_');
                    previousCategory = default;
                    continue;
                }

                var currentCategory = char.GetUnicodeCategory(currentChar);
                switch (currentCategory)
                {
                    case System.Globalization.UnicodeCategory.UppercaseLetter:
                    case System.Globalization.UnicodeCategory.TitlecaseLetter:
                        // A capital starts a new word after a space or a lowercase letter. It also
                        // does when it begins a capitalized word after other capitals, so
                        // "HTTPServer" becomes "http_server". After a digit no underscore is
                        // inserted, so "Version2Beta" becomes "version2beta".
                        if (previousCategory == System.Globalization.UnicodeCategory.SpaceSeparator ||
                             previousCategory == System.Globalization.UnicodeCategory.LowercaseLetter ||
                             ((previousCategory != System.Globalization.UnicodeCategory.DecimalDigitNumber &&
                              previousCategory != null &&
                              currentIndex > 0 &&
                              currentIndex + 1 < text.Length && // ignore digits followed by lowercase letters
                              char.IsLower(text[currentIndex + 1])))) 
                            sb.Append('_');
                        currentChar = char.ToLower(currentChar, System.Globalization.CultureInfo.InvariantCulture);
                        break;

                    case System.Globalization.UnicodeCategory.LowercaseLetter:
                    case System.Globalization.UnicodeCategory.DecimalDigitNumber:
                        // A lowercase letter or digit after a word break gets an underscore;
                        // otherwise it continues the current word.
                        if (previousCategory == System.Globalization.UnicodeCategory.SpaceSeparator)
                            sb.Append('_');
                        break;
                    // Any other character, such as a space or punctuation, is dropped but marks a
                    // word break. So "Hello World" and "Hello-World" both become "hello_world".
                    // Leading separators leave no break because previousCategory is still null.
                    default:
                        if (previousCategory != null)
                            previousCategory = System.Globalization.UnicodeCategory.SpaceSeparator;
                        continue;
                }
                sb.Append(currentChar);
                previousCategory = currentCategory;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Joins with ", ", but only the first element passes through CleanCapitalizationCase. For
        /// example, "red_apple" and "GREEN" give "Red apple, GREEN". Null or empty input gives an
        /// empty string.
        /// </summary>
        public static string StringBuildListElements(List<string> elements)
        {
            var result = "";
            if (elements != null)
            {
                var first = true;
                foreach (var element in elements)
                {
                    if (!first)
                    {
                        result += ", " + element;
                    }
                    else
                    {
                        first = false;
                        result += CleanCapitalizationCase(element);
                    }
                }
            }
            return result;
        }

        public static string BoolToDisplayValue(string element, string trueDisplayValue = "Yes", string falseDisplayValue = "No")
        {            
            // Only text that bool.TryParse accepts, such as "true" or "False", is mapped to a
            // display value; any other text comes back unchanged.
            if (bool.TryParse(element, out bool result))
            {
                return result ? trueDisplayValue : falseDisplayValue;
            }
            return element;
        }

        public static readonly char[] DefaultDecimalSeparators = new char[] { '.', ',' };
        /// <summary>
        /// Filled lazily by TryParseAsInvariantDecimal, with one entry per separator ever
        /// requested.
        /// </summary>
        public static readonly Dictionary<char, System.Globalization.CultureInfo> DecimalSeparatorCultures = new Dictionary<char, System.Globalization.CultureInfo>();

        public static bool TryParseAsInvariantDecimal(string text, out float value, char[] separators = null)
        {
            // Value is NaN only for blank input; after a failed parse float.TryParse leaves it at
            // 0.
            value = float.NaN;

            if (string.IsNullOrWhiteSpace(text))
                return false;

            // Tries each separator in order and returns on the first success. With the defaults,
            // "1,5" fails with '.', because NumberStyles.Float does not allow thousands
            // separators, and then parses as 1.5 with ','.
            foreach (var separator in separators ?? DefaultDecimalSeparators)
            {
                if (!DecimalSeparatorCultures.TryGetValue(separator, out var cultureInfo))
                {
                    // The invariant culture is read-only, so it is cloned before its decimal
                    // separator is changed.
                    cultureInfo = (System.Globalization.CultureInfo.InvariantCulture.Clone() as System.Globalization.CultureInfo);
                    cultureInfo.NumberFormat.NumberDecimalSeparator = separator.ToString();
                    DecimalSeparatorCultures[separator] = cultureInfo;
                }

                if (float.TryParse(text, System.Globalization.NumberStyles.Float, cultureInfo, out value))
                    return true;
            }

            return false;
        }

        public static bool TryGetFirstIntFromString(string text, out int value)
        {
            value = 0;

            if (string.IsNullOrWhiteSpace(text))
                return false;

            // Finds the first character that is neither a digit nor '-', then parses everything
            // before it. So "42px" gives 42, "-7 items" gives -7, and "abc" fails on an empty
            // span.
            var match = Regex.Match(text, @"[^\d-]");
            if (match != null && int.TryParse(text.AsSpan(0, match.Success ? match.Index : text.Length), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value))
                return true;

            return false;
        }
    }
}
