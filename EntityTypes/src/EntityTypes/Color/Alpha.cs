/*
 * Wraps a single opacity value as a MessagePack-serializable struct with value equality and a
 * fixed text form.
 */
using EntityMathematics;
using MessagePack;

namespace EntityTypes.Color
{
    [MessagePackObject]
    public struct Alpha : System.IEquatable<Alpha>, System.IFormattable
    {
        [Key("a")]
        public float a;

        /// <summary>
        /// Both constructors clamp into 0 to 1, so new Alpha(1.5) stores 1 and new Alpha(-0.2)
        /// stores 0; the double overload narrows to float before clamping.
        /// </summary>
        public Alpha(float a) { this.a = Mathf.Clamp(a, 0f, 1f); }
        public Alpha(double a) { this.a = Mathf.Clamp((float)a, 0f, 1f); }

        public static bool operator ==(Alpha lhs, Alpha rhs)
        {
            return lhs.a.Equals(rhs.a);
        }
        public static bool operator !=(Alpha lhs, Alpha rhs)
        {
            return !(lhs.a == rhs.a);
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (!(obj is Alpha)) return false;
            return Equals((Alpha)obj);
        }

        public readonly bool Equals(Alpha other)
        {
            return a.Equals(other.a);
        }

        public override readonly int GetHashCode()
        {
            return a.GetHashCode();
        }

        /// <summary>
        /// Returns the same text as the parameterless ToString; format and formatProvider do not
        /// change the output.
        /// </summary>
        public readonly string ToString(string format, System.IFormatProvider formatProvider)
        {
            return string.Format("{{ Mathematics.Alpha-> A:{0} }}", a);
        }

        public override readonly string ToString()
        {
            return string.Format("{{ Mathematics.Alpha-> A:{0} }}", a);
        }
    }
}
