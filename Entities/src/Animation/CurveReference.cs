/*
 * Holds a serializable reference to one animation curve: an animatable key, a curve path within
 * it, and a display label and color. Serialization writes these fields under string keys. FullPath
 * gives a single '|' separated view of the key and path.
 */
using EntityTypes.Color;
using EntityTypes.ExposedDetails.Attributes;
using Entities.Helper;
using MessagePack;

namespace Entities.Animation
{
    [MessagePackObject()]
    public class CurveReference
    {
        [Key("label")]
        [ExposedProperty("Label")]
        public string Label;

        [Key("animatableKey")]
        [ExposedProperty("Animatable")]
        public string AnimatableKey;

        [Key("curvePath")]
        [ExposedProperty("Path")]
        public string CurvePath;

        [Key("color")]
        [ExposedProperty("Color")]
        public Color LabelColor;

        public string GetFriendlyName() => Label;

        /// <summary>
        /// FullPath is not serialized, because it only derives from AnimatableKey and CurvePath,
        /// which are stored on their own.
        /// </summary>
        [IgnoreMember]
        public string FullPath {
            get
            {
                return StringUtils.Combine(AnimatableKey, CurvePath, '|');
            }
            set
            {
                // Setting FullPath splits the value at '|' and overwrites both AnimatableKey and
                // CurvePath.
                StringUtils.SplitPath(value, out string animatableKey, out string curvePath, '|');
                AnimatableKey = animatableKey;
                CurvePath = curvePath;
            }
        }

        public CurveReference() { }

        public CurveReference(string Label, string animatableKey, string path, Color color)
        {
            this.Label = Label;
            AnimatableKey = animatableKey;
            CurvePath = path;
            LabelColor = color;
        }

        public CurveReference(string Label, string animatableKey, string path, uint colorcode)
        {
            this.Label = Label;
            AnimatableKey = animatableKey;
            CurvePath = path;
            // The packed colour code is turned into a Color by that type's uint constructor.
            LabelColor = new Color(colorcode);
        }
    }
}
