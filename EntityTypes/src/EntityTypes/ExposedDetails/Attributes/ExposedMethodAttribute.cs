/*
 * Marker attribute for methods only; it carries no data, so only its presence matters.
 */
using System;

namespace EntityTypes.ExposedDetails.Attributes
{
    [AttributeUsage(AttributeTargets.Method)]
    public class ExposedMethodAttribute : Attribute
    {
        public ExposedMethodAttribute () {}
    }
}
