/*
 * Builds an IDeepAccessor for one step of a member path, starting either from a plain object or
 * from a parent accessor so that steps can be chained. Lookup tries a property before a field of
 * the same name, using the given binding flags, which by default cover instance members of any
 * visibility. The object overload throws when nothing matches, while the accessor overload returns
 * null.
 */
using System;
using System.Numerics;
using System.Reflection;

namespace Entities.Reflection
{
    public class DeepAccessorFactory
    {
        public static IDeepAccessor Create(object owner, string path, BindingFlags bindingFlags = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
        {
            // Owners that implement IPropertyAccessor skip reflection entirely, and the path
            // becomes the key passed to their own GetValue and SetValue.
            var specialAccessor = owner as IPropertyAccessor;
            if (specialAccessor != null)
            {
                return new CustomDeepAccessor(specialAccessor,path);
            }

            // A property wins over a field with the same name. Fields are searched only when no
            // property is found.
            var pi = owner.GetType().GetProperty(path, bindingFlags);
            if (pi != null)
            {
                return new PropertyDeepAccessor(owner, pi);
            }
            else
            {
                var fi = owner.GetType().GetField(path, bindingFlags);
                if (fi != null)
                {
                    return new FieldDeepAccessor(owner, fi);
                }
                else
                    throw new Exception("No property or field found for the given name " + path);
            }
        }

        /// <summary>
        /// Looks the member up on the parent's AccessorType and wraps the parent's current value,
        /// keeping the parent as the new accessor's parent.
        /// </summary>
        public static IDeepAccessor Create(IDeepAccessor owner, string path, BindingFlags bindingFlags = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
        {
            var pi = owner.AccessorType.GetProperty(path, bindingFlags);
            if (pi != null)
            {
                // GetValue returns a struct boxed as a copy. For that reason, members of
                // System.Numerics Vector3 and Matrix4x4 get proxy accessors built from the parent
                // accessor instead of from that copy.
                if (owner.isStruct)
                {
                    if (owner.GetValue() is Vector3 && (path == "X" || path == "Y" || path == "Z"))
                    {
                        return new ProxyVector3DeepAccesssor(path, owner);
                    }
                    else
                    {
                        // Any name containing "M" qualifies, such as "M23".
                        if (owner.GetValue() is Matrix4x4 && path.Contains("M"))
                        {
                            return new ProxyMatrix4x4DeepAccesssor(path, owner);
                        }
                    }
                }
                // Every other member wraps the value that owner.GetValue() returns at this moment.
                return new PropertyDeepAccessor(owner.GetValue(), pi, owner);
            }
            else
            {
                var fi = owner.AccessorType.GetField(path, bindingFlags);
                if (fi != null)
                {
                    // In System.Numerics, the X, Y, Z of Vector3 and M11 to M44 of Matrix4x4 are
                    // public fields, so for those types the proxies are chosen in this branch.
                    if (owner.isStruct)
                    {
                        if (owner.GetValue() is Vector3 && (path == "X" || path == "Y" || path == "Z"))
                        {
                            return new ProxyVector3DeepAccesssor(path, owner);
                        }
                        else
                        {
                            if (owner.GetValue() is Matrix4x4 && path.Contains("M"))
                            {
                                return new ProxyMatrix4x4DeepAccesssor(path, owner);
                            }
                        }
                    }
                    return new FieldDeepAccessor(owner.GetValue(), fi, owner);
                }
                else
                    return null;
            }
        }
        
    }
}
