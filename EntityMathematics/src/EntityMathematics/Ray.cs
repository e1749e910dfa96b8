using System.Numerics;

namespace EntityMathematics
{
    /// <summary>
    /// A half line from position along direction; the direction is kept as given, so ray
    /// parameters are in units of its length.
    /// </summary>
    public struct Ray
    {
        public Vector3 position;
        public Vector3 direction;

        public Ray(Vector3 position, Vector3 direction)
        {
            this.position = position;
            this.direction = direction;
        }

        public Vector3 GetPoint(float distance) => position + direction * distance;

        /// <summary>
        /// The point of the ray's line nearest to the given point.
        /// </summary>
        public Vector3 ProjectPointOnRay(Vector3 point)
        {
            float sqrLength = direction.LengthSquared();
            if (sqrLength < float.Epsilon)
                return position;
            return position + direction * (Vector3.Dot(point - position, direction) / sqrLength);
        }
    }
}
