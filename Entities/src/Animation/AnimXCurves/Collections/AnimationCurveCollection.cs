using System.Collections.Generic;
using EntityTypes;
using MessagePack;

namespace Entities.Animation.AnimXCurves.Collections
{
    /// <summary>
    /// AnimationCurveCollection describes a collection of curves that makes no assumptions on how the curves are organized.
    /// This means that there are no guarantees that curves will share the same values for Frame, FPS, nor time.
    /// </summary>
    [MessagePackObject()]
    [Union(0, typeof(AnimXCurveCollection))]
    public abstract class AnimationCurveCollection
    {
        /// <summary>
        /// Count and path list are derived from the curves, so they are not serialized.
        /// </summary>
        [IgnoreMember()]
        public abstract int            count { get; }
        [IgnoreMember()]
        public abstract IEnumerable<string> paths { get; }

        public abstract bool DoesCurveExist(string path);

        public abstract void RemoveCurveIfExists(string path);

        public abstract IAnimationCurve GetBaseCurve(string path);

        public abstract void Clear();

        /// <summary>
        /// Hook run after MessagePack loads the object, for rebuilding state that is not
        /// serialized. The base does nothing.
        /// </summary>
        public virtual void Deserialize()
        {
        }
    }
}
