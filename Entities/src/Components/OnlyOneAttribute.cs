/*
 * Declares a marker attribute, usable only on classes, that carries no data.
 */
using System;

namespace Entities.Components
{
    [AttributeUsage(AttributeTargets.Class)]
    public class OnlyOneAttribute : Attribute
    {
        public OnlyOneAttribute() {}
    }
}
