/*
 * A serializable 2D tangent with a tangent type, convertible to Vector2 and shifted by adding or
 * subtracting a Vector2.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using MessagePack;

namespace Entities.Animation.AnimXCurves
{
    [MessagePackObject]
    public struct Tangent
    {
        [Key(0)]
        public TangentType type;
        [Key(1)]
        public float x;
        [Key(2)]
        public float y;

        /// <summary>
        /// Changes only the components; type keeps its previous value.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Set(Vector2 vector)
        {
            x = vector.X;
            y = vector.Y;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Set(float x, float y, TangentType type)
        {
            this.x = x;
            this.y = y;
            this.type = type;
        }

        /// <summary>
        /// The conversion drops type.
        /// </summary>
        public static implicit operator Vector2(Tangent t) => new Vector2(t.x, t.y);

        /// <summary>
        /// tangent is a copy, so the caller's value is untouched, and the returned tangent keeps
        /// its type.
        /// </summary>
        public static Tangent operator +(Tangent tangent, Vector2 vector)
        {
            tangent.x += vector.X;
            tangent.y += vector.Y;
            return tangent;
        }
        public static Tangent operator -(Tangent tangent, Vector2 vector)
        {
            tangent.x -= vector.X;
            tangent.y -= vector.Y;
            return tangent;
        }

        public static Tangent zero = new Tangent { type = TangentType.Linear, x = 0, y = 0 };
    }
}
