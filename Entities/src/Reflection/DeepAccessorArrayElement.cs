/*
 * Exposes single float components of a System.Numerics Vector3 or Matrix4x4 as deep accessors,
 * picked by a component name such as "Y" or "M23". Each proxy keeps only its parent accessor and
 * that name and never stores the struct itself. A read asks the parent for a fresh boxed copy. A
 * write reads that copy, changes one component and hands the whole struct back through the
 * parent's SetValue. The proxies are leaves: they offer no child accessors and no attributes, and
 * they report float as their type.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Reflection;

namespace Entities.Reflection {
    /// <summary>
    /// Declares every IDeepAccessor member abstract, so each proxy subclass must supply all of
    /// them.
    /// </summary>
    public abstract class ProxyStructDeepAccessor<T> : IDeepAccessor {
        public abstract IDeepAccessor  Parent { get; }
        public abstract bool isStruct { get; }
        public abstract string Name { get; }
        public abstract Type AccessorType { get; }
        public abstract IDeepAccessor GetAccessor(string accessorName, BindingFlags bindingFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        public abstract AttributeType GetCustomAttribute<AttributeType>(bool inherit) where AttributeType : Attribute;
        public abstract IEnumerable<AttributeType> GetCustomAttributes<AttributeType>(bool inherit) where AttributeType : Attribute;
        public abstract object GetOwner();
        public abstract object GetValue();
        public abstract bool IsAttributeDefined<AttributeType>(bool inherit) where AttributeType : Attribute;
        public abstract void SetValue(object value);
    }

    public class ProxyVector3DeepAccesssor : ProxyStructDeepAccessor<Vector3> {
        private IDeepAccessor _parent;
        private string _path;
        public override IDeepAccessor Parent => _parent;
        /// <summary>
        /// Reports false even though the parent holds a struct, because SetValue already writes the
        /// whole struct back to the parent itself, and GetAccessor gives a proxy no children that
        /// would need to push a value up through it.
        /// </summary>
        public override bool isStruct => false;
        public override string Name => _path;
        /// <summary>
        /// The accessor's type is the component's type, not Vector3, so callers see a float leaf.
        /// </summary>
        public override Type AccessorType => typeof(float);

        public ProxyVector3DeepAccesssor(string path, IDeepAccessor parent) {
            _path = path;
            _parent = parent;
        }

        /// <summary>
        /// A component has no members of its own, so a lookup below a proxy yields null.
        /// </summary>
        public override IDeepAccessor GetAccessor(string accessorName, BindingFlags bindingFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) {
            return null;
        }

        public override AttributeType GetCustomAttribute<AttributeType>(bool inherit) {
            return null;
        }

        /// <summary>
        /// Returns null rather than an empty sequence, so callers that enumerate the result must
        /// check for null first.
        /// </summary>
        public override IEnumerable<AttributeType> GetCustomAttributes<AttributeType>(bool inherit) {
            return null;
        }

        public override object GetOwner() {
            // The parent's current value comes back boxed; for a struct this is a copy, so
            // changing it does not reach the parent.
            return _parent.GetValue();
        }

        public override object GetValue() {
            // Matching is exact and case-sensitive, so "x" or "W" falls through to the exception.
            if (_path == "X") {
                return ((Vector3)GetOwner()).X;
            }
            else if (_path == "Y") {
                return ((Vector3) GetOwner()).Y;
            }
            else if (_path == "Z") {
                return ((Vector3) GetOwner()).Z;
            }

            throw new Exception("Path does not exist in object.");
        }

        public override bool IsAttributeDefined<AttributeType>(bool inherit) {
            return false;
        }

        public override void SetValue(object value) {
            // Worked example: the parent holds (1, 2, 3) and the path is "Y"; SetValue(5f) turns
            // the local copy into (1, 5, 3), which is then written back whole through the parent.
            // value must be a boxed float exactly, because unboxing a boxed double or int throws
            // InvalidCastException.
            var v = (Vector3)_parent.GetValue();
            if (_path == "X") {
                v.X = (float)value;
            }
            else if (_path == "Y") {
                v.Y = (float)value;
            }
            else if (_path == "Z") {
                v.Z = (float)value;
            }
            // Runs for any path; an unknown name leaves v unchanged, so the parent is rewritten
            // with the value it already had.
            _parent.SetValue(v);
        }
    }

    /// <summary>
    /// Uses the same read-copy-write scheme as the Vector3 proxy over the sixteen fields M11 to
    /// M44, named by row and then column.
    /// </summary>
    public class ProxyMatrix4x4DeepAccesssor : ProxyStructDeepAccessor< Matrix4x4 > {
        private IDeepAccessor _parent;
        private string _path;
        public override IDeepAccessor Parent => _parent;
        public override bool isStruct => false;
        public override string Name => _path;
        public override Type AccessorType => typeof(float);
        public ProxyMatrix4x4DeepAccesssor(string path, IDeepAccessor parent) {
            _path = path;
            _parent = parent;
        }

        public override IDeepAccessor GetAccessor(string accessorName, BindingFlags bindingFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) {
            return null;
        }

        public override AttributeType GetCustomAttribute<AttributeType>(bool inherit) {
            return null;
        }

        public override IEnumerable<AttributeType> GetCustomAttributes<AttributeType>(bool inherit) {
            return null;
        }

        public override object GetOwner() {
            return _parent.GetValue();
        }

        public override object GetValue() {
            // Each case fetches the parent value anew, so one read makes one boxed copy of the
            // matrix.
            switch(_path) {
                case "M11": return ((Matrix4x4)GetOwner()).M11;
                case "M12": return ((Matrix4x4)GetOwner()).M12;
                case "M13": return ((Matrix4x4)GetOwner()).M13;
                case "M14": return ((Matrix4x4)GetOwner()).M14;
                case "M21": return ((Matrix4x4)GetOwner()).M21;
                case "M22": return ((Matrix4x4)GetOwner()).M22;
                case "M23": return ((Matrix4x4)GetOwner()).M23;
                case "M24": return ((Matrix4x4)GetOwner()).M24;
                case "M31": return ((Matrix4x4)GetOwner()).M31;
                case "M32": return ((Matrix4x4)GetOwner()).M32;
                case "M33": return ((Matrix4x4)GetOwner()).M33;
                case "M34": return ((Matrix4x4)GetOwner()).M34;
                case "M41": return ((Matrix4x4)GetOwner()).M41;
                case "M42": return ((Matrix4x4)GetOwner()).M42;
                case "M43": return ((Matrix4x4)GetOwner()).M43;
                case "M44": return ((Matrix4x4)GetOwner()).M44;
                default: throw new Exception("Path does not exist in object.");
            }
        }

        public override bool IsAttributeDefined<AttributeType>(bool inherit) {
            return false;
        }

        public override void SetValue(object value) {
            // Unlike GetValue, an unmatched name does not throw here, and the unchanged matrix is
            // still written back.
            var v = (Matrix4x4) _parent.GetValue();
            switch (_path) {
                case "M11": v.M11 = (float)value; break;
                case "M12": v.M12 = (float)value; break;
                case "M13": v.M13 = (float)value; break;
                case "M14": v.M14 = (float)value; break;
                case "M21": v.M21 = (float)value; break;
                case "M22": v.M22 = (float)value; break;
                case "M23": v.M23 = (float)value; break;
                case "M24": v.M24 = (float)value; break;
                case "M31": v.M31 = (float)value; break;
                case "M32": v.M32 = (float)value; break;
                case "M33": v.M33 = (float)value; break;
                case "M34": v.M34 = (float)value; break;
                case "M41": v.M41 = (float)value; break;
                case "M42": v.M42 = (float)value; break;
                case "M43": v.M43 = (float)value; break;
                case "M44": v.M44 = (float)value; break;
            }
            _parent.SetValue(v);
        }
    }
}
