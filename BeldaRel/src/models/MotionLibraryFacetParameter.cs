/*
 * A search filter option holding a category name, a parameter name, a display name and a hit
 * count, shown through a small interface. The display name is worked out once in the constructor.
 * Boolean-looking values become Yes or No, and a blank display name falls back to a cleaned-up
 * form of the parameter name. Only hits can change after construction.
 */
using Entities.Helper;

namespace BeldaRel.models {
    public interface IMotionLibrarySearchParameter {
        /// <summary>
        /// The hit count has a setter so it can be updated without rebuilding the parameter.
        /// </summary>
        long hits { get; set; }
        string GetFilterParameterName();
        string GetFilterParameterDisplayName();
        string GetFilterCategoryName();
    }
    public class MotionLibraryFacetParameter : IMotionLibrarySearchParameter {
        private readonly string categoryName;
        private readonly string parameterName;
        private readonly string parameterDisplayName;
        public long hits { get; set; }

        public MotionLibraryFacetParameter(string categoryName, string parameterName, string parameterDisplayName, long hits) {
            this.categoryName = categoryName;
            this.parameterName = parameterName;
            this.parameterDisplayName = ConstructFilterParameterDisplayName(parameterName, parameterDisplayName);
            this.hits = hits;
        }

        public string GetFilterCategoryName() => categoryName;
        public string GetFilterParameterName() => parameterName;
        public string GetFilterParameterDisplayName() => parameterDisplayName;

        private string ConstructFilterParameterDisplayName(string parameterName, string parameterDisplayName) {
            // bool.TryParse ignores case and surrounding whitespace, so "true" and " FALSE " both
            // go to the Yes/No conversion.
            if(bool.TryParse(parameterDisplayName, out bool parsedBoolean))
                return StringUtils.BoolToDisplayValue(parameterDisplayName, "Yes", "No");
            else {
                // A null or whitespace display name falls back to the parameter name after
                // capitalization cleanup; otherwise the given text is kept.
                return string.IsNullOrWhiteSpace(parameterDisplayName)
                    ? StringUtils.CleanCapitalizationCase(parameterName)
                    : parameterDisplayName;
            }
        }
    }
}
