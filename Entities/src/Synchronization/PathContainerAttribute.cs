/*
 * Marker attribute with no data; Entity applies it to components.
 */
using System;

namespace Entities.Synchronization
{

    public class PathContainerAttribute : Attribute
    {
        public PathContainerAttribute() { }
    }
}
