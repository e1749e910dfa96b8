// Stand-in for the native FBX SDK: the table that hands out the IntPtr handles the binding's
// callers pass around, in place of native pointers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace EntitiesExporters.FbxSdkWrapper
{
    internal static class FbxStandInHandles
    {
        private static readonly object s_lock = new object();
        private static readonly Dictionary<long, (object Target, FbxStandInScene Owner)> s_targets = new Dictionary<long, (object, FbxStandInScene)>();
        private static readonly Dictionary<object, long> s_ids = new Dictionary<object, long>(ReferenceEqualityComparer.Instance);
        private static long s_next;

        /// <summary>
        /// The handle of an object, the same one each time; IntPtr.Zero for null.
        /// </summary>
        public static IntPtr Of(object target, FbxStandInScene owner)
        {
            if (target == null) return IntPtr.Zero;
            lock (s_lock)
            {
                if (!s_ids.TryGetValue(target, out long id))
                {
                    id = ++s_next;
                    s_ids[target] = id;
                    s_targets[id] = (target, owner);
                }
                return new IntPtr(id);
            }
        }

        /// <summary>
        /// The object behind a handle, or null for IntPtr.Zero or a handle of another kind.
        /// </summary>
        public static T Get<T>(IntPtr handle) where T : class
        {
            lock (s_lock)
            {
                return s_targets.TryGetValue(handle.ToInt64(), out var entry) ? entry.Target as T : null;
            }
        }

        public static FbxStandInScene OwnerOf(IntPtr handle)
        {
            lock (s_lock)
            {
                return s_targets.TryGetValue(handle.ToInt64(), out var entry) ? entry.Owner : null;
            }
        }

        /// <summary>
        /// Frees every handle of a scene.
        /// </summary>
        public static void Release(FbxStandInScene owner)
        {
            lock (s_lock)
            {
                foreach (long id in s_targets.Where(e => e.Value.Owner == owner).Select(e => e.Key).ToList())
                {
                    s_ids.Remove(s_targets[id].Target);
                    s_targets.Remove(id);
                }
            }
        }
    }
}
