/*
 * Caches a humanoid's bone transforms in three per-bone dictionaries. The read copy holds
 * snapshots, the Hi pose is written in bulk as local transforms, and the Lo pose holds single
 * overrides that carry a timeout. Writers change cached Transform objects and raise a dirty flag.
 * ApplyChangesToTransformComponents later pushes dirty values into the bones' transform
 * components, Hi before Lo, so a Lo override written in the same call wins.
 * ReadTransformsFromTransformComponents flushes pending changes, snapshots each bone and, on first
 * sight of a bone, creates its Hi and Lo entries. UpdateTransformsTimeout counts Lo timeouts down
 * between applies.
 */
using Entities.Components;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using EntityTypes;
using EntityTypes.Animation;

namespace Entities.Helper
{
    public class HumanoidPoseProcessor
    {
        /// <summary>
        /// Its entitybones drive every loop here; the reference is fixed at construction.
        /// </summary>
        [MessagePack.IgnoreMember] private HumanoidComponent _humanoidComponent;

        /// <summary>
        /// Hi entries are created by ReadTransformsFromTransformComponents,
        /// CopyTransformComponentsToHiPose and CopyTransformComponentToHiPose. Lo entries are
        /// created only by ReadTransformsFromTransformComponents.
        /// </summary>
        [MessagePack.IgnoreMember] private readonly ConcurrentDictionary<HumanBodyBone, Transform> _boneTransformsHi = new ConcurrentDictionary<HumanBodyBone, Transform>();
        [MessagePack.IgnoreMember] private readonly ConcurrentDictionary<HumanBodyBone, Transform> _boneTransformsLo = new ConcurrentDictionary<HumanBodyBone, Transform>();
        /// <summary>
        /// Both flags start true, so the first read runs an apply pass. With empty dictionaries
        /// that pass writes nothing, and the Lo flag drops to false.
        /// </summary>
        [MessagePack.IgnoreMember] private bool _areDirtyTransformsHi = true;
        [MessagePack.IgnoreMember] private bool _areDirtyTransformsLo = true;
        //read only pose
        [MessagePack.IgnoreMember] private readonly ConcurrentDictionary<HumanBodyBone, Transform> _boneTransformsRead = new ConcurrentDictionary<HumanBodyBone, Transform>();

        public HumanoidPoseProcessor(HumanoidComponent humanoidComponent)
        {
            _humanoidComponent = humanoidComponent;
        }

        /// <summary>
        /// The read cache is filled lazily. Once a bone is cached, later calls return the cached
        /// snapshot without refreshing it, so it can be stale until
        /// ReadTransformsFromTransformComponents runs again. A bone absent from entitybones, or
        /// lacking an entity transform, never gets an entry, and the indexer then throws
        /// KeyNotFoundException.
        /// </summary>
        public Transform GetBoneTransform(HumanBodyBone bone)
        {
            if(!_boneTransformsRead.ContainsKey(bone))
                ReadTransformsFromTransformComponents();
            return _boneTransformsRead[bone];
        }

        /// <summary>
        /// Writes only local position and rotation, with the target root's internal updates frozen
        /// for the batch. The source must be able to supply every bone the target has.
        /// </summary>
        public static void CopyTransformsToTransformComponents(HumanoidPoseProcessor source, HumanoidComponent target)
        {
            target.entity.root.transform.FreezeInternalUpdate();
            foreach(var kvp in target.entitybones)
            {
                var currentTransformComponent = kvp.Value.entity.transform;
                var sourceBoneTransform = source.GetBoneTransform(kvp.Key);
                currentTransformComponent.localPosition = sourceBoneTransform.localPosition;
                currentTransformComponent.localRotation = sourceBoneTransform.localRotation;
            }
            target.entity.root.transform.UnFreezeInternalUpdate();
        }

        /// <summary>
        /// Updates only bones that already have a Hi entry; any other bone is skipped without an
        /// entry being created.
        /// </summary>
        public void CopyTransformsToHiPose(HumanoidPoseProcessor source)
        {
            foreach(var kvp in _humanoidComponent.entitybones)
            {
                var sourceBoneTransform = source.GetBoneTransform(kvp.Key);
                if(_boneTransformsHi.TryGetValue(kvp.Key, out var selfBoneTransform))
                {
                    selfBoneTransform.SetLocalPosition(sourceBoneTransform.localPosition);
                    selfBoneTransform.SetLocalRotation(sourceBoneTransform.localRotation);
                }
            }
            _areDirtyTransformsHi = true;
        }

        /// <summary>
        /// The finger skip relies on every finger bone lying in the enum range from
        /// LeftThumbMetacarpal to RightLittleDistal.
        /// </summary>
        public void CopyTransformComponentsToHiPose(HumanoidComponent sourceHumanoid, bool skipFingers = true)
        {
            foreach(var kvp in sourceHumanoid.entitybones)
            {
                // Skips only the finger bones; every other bone is still copied.
                if(skipFingers && kvp.Key >= HumanBodyBone.LeftThumbMetacarpal && kvp.Key <= HumanBodyBone.RightLittleDistal)
                {
                    // Skipped finger bones keep their previous Hi values.
                    continue;
                }
                var sourceBoneTransform = kvp.Value.entity.transform;
                if(_boneTransformsHi.TryGetValue(kvp.Key, out var selfBoneTransform))
                {
                    selfBoneTransform.SetLocalPosition(sourceBoneTransform.localPosition);
                    selfBoneTransform.SetLocalRotation(sourceBoneTransform.localRotation);
                    // A cached transform without a parent is linked to this processor's Hi
                    // transform for the parent bone, if one exists. World position and rotation
                    // are set after that link.
                    if(sourceBoneTransform.parent != null && selfBoneTransform.parent == null)
                    {
                        HumanBodyBone parentBone = HumanBodyBoneUtils.GetParentBone(kvp.Key);
                        if(_boneTransformsHi.TryGetValue(parentBone, out var selfParentBoneTransform))
                        {
                            selfBoneTransform.parent = selfParentBoneTransform;
                        }
                    }
                    selfBoneTransform.SetWorldPosition(sourceBoneTransform.position);
                    selfBoneTransform.SetWorldRotation(sourceBoneTransform.rotation);
                }
                else
                {
                    // A newly created entry receives only local values, with no parent and no
                    // world values.
                    var transform = new Transform();
                    transform.SetLocalPosition(sourceBoneTransform.localPosition);
                    transform.SetLocalRotation(sourceBoneTransform.localRotation);
                    _boneTransformsHi.TryAdd(kvp.Key, transform);
                }
            }
            _areDirtyTransformsHi = true;
            // Marks this processor's own humanoid, not sourceHumanoid, as having an active body
            // layer.
            _humanoidComponent.IsBodyLayerActive = true;
        }

        /// <summary>
        /// Sets only the local position of one bone, creating its Hi entry if missing; the rotation
        /// is left untouched.
        /// </summary>
        public void CopyTransformComponentToHiPose(HumanBodyBone bone, Vector3 localPosition)
        {
            if(_boneTransformsHi.TryGetValue(bone, out var selfBoneTransform))
            {
                selfBoneTransform.SetLocalPosition(localPosition);
            }
            else
            {
                var transform = new Transform();
                transform.SetLocalPosition(localPosition);
                _boneTransformsHi.TryAdd(bone, transform);
            }
            _areDirtyTransformsHi = true;
        }

        /// <summary>
        /// Both Lo setters do nothing for a bone that ReadTransformsFromTransformComponents has not
        /// yet seen, because only that method creates Lo entries. The timeout sets how long the
        /// override keeps being reapplied.
        /// </summary>
        public void SetBoneTransformLo(HumanBodyBone bone, Quaternion rotation, bool worldSpace, Time timeout)
        {
            if(_boneTransformsLo.TryGetValue(bone, out var selfBoneTransform))
            {
                _areDirtyTransformsLo = true;
                selfBoneTransform.SetRotation(rotation, worldSpace, timeout);
            }
        }

        public void SetBoneTransformLo(HumanBodyBone bone, Vector3 position, bool worldSpace, Time timeout)
        {
            if(_boneTransformsLo.TryGetValue(bone, out var selfBoneTransform))
            {
                _areDirtyTransformsLo = true;
                selfBoneTransform.SetPosition(position, worldSpace, timeout);
            }
        }

        /// <summary>
        /// The Hi pass clears the flag up front and each per-transform dirty bit as it writes, so
        /// each Hi change is written once.
        /// </summary>
        public void ApplyChangesToTransformComponents()
        {
            if(_areDirtyTransformsHi)
            {
                _areDirtyTransformsHi = false;
                _humanoidComponent.entity.root.transform.FreezeInternalUpdate();
                foreach(var kvp in _humanoidComponent.entitybones)
                {
                    if(kvp.Value.entity == null)
                    {
                        continue;
                    }
                    var tc = kvp.Value.entity.transform;

                    if(_boneTransformsHi.TryGetValue(kvp.Key, out var selfBoneTransform))
                    {
                        if(selfBoneTransform.IsDirty(TransformDirtyState.LocalSpacePosition))
                        {
                            selfBoneTransform.RemoveFlag(TransformDirtyState.LocalSpacePosition);
                            tc.localPosition = selfBoneTransform.localPosition;
                        }

                        if(selfBoneTransform.IsDirty(TransformDirtyState.LocalSpaceRotation))
                        {
                            selfBoneTransform.RemoveFlag(TransformDirtyState.LocalSpaceRotation);
                            tc.localRotation = selfBoneTransform.localRotation;
                        }
                    }
                }
                _humanoidComponent.entity.root.transform.UnFreezeInternalUpdate();
            }

            // The Lo pass rewrites every dirty value on each call and drops the dirty bits only
            // once the timeout has run out. Example: timeout 0.5 and three ticks of 0.2 give 0.3,
            // then 0.1, then -0.1; the override is applied after each tick and cleared on the
            // apply that sees -0.1.
            if(_areDirtyTransformsLo)
            {
                var newDirty = false;
                foreach(var kvp in _humanoidComponent.entitybones)
                {
                    if(kvp.Value.entity == null)
                    {
                        continue;
                    }
                    var tc = kvp.Value.entity.transform;

                    if(_boneTransformsLo.TryGetValue(kvp.Key, out var selfBoneTransform))
                    {
                        if(selfBoneTransform.IsDirty(TransformDirtyState.LocalSpacePosition))
                            tc.localPosition = selfBoneTransform.localPosition;

                        if(selfBoneTransform.IsDirty(TransformDirtyState.LocalSpaceRotation))
                            tc.localRotation = selfBoneTransform.localRotation;

                        if(selfBoneTransform.IsDirty(TransformDirtyState.WorldSpacePosition))
                            tc.position = selfBoneTransform.position;

                        if(selfBoneTransform.IsDirty(TransformDirtyState.WorldSpaceRotation))
                            tc.rotation = selfBoneTransform.rotation;

                        // The dirty bits are removed only after this final write, so an expired
                        // override is still applied once more.
                        if(selfBoneTransform.timeout <= Time.zero)
                        {
                            selfBoneTransform.RemoveFlag(TransformDirtyState.LocalSpacePosition);
                            selfBoneTransform.RemoveFlag(TransformDirtyState.LocalSpaceRotation);
                            selfBoneTransform.RemoveFlag(TransformDirtyState.WorldSpacePosition);
                            selfBoneTransform.RemoveFlag(TransformDirtyState.WorldSpaceRotation);
                        }
                        else
                            newDirty = true;
                    }
                }
                // The flag stays set while any Lo override has time left, which keeps it being
                // reapplied on later calls.
                _areDirtyTransformsLo = newDirty;
            }
        }

        /// <summary>
        /// Writes every Hi entry's local values regardless of dirty bits. It neither clears the
        /// dirty bits and flags nor touches the Lo pose.
        /// </summary>
        public void ApplyChangesToTransformComponentsForced()
        {
            _humanoidComponent.IsBodyLayerActive = true;
            _humanoidComponent.entity.root.transform.FreezeInternalUpdate();
            foreach(var kvp in _humanoidComponent.entitybones)
            {
                if(kvp.Value.entity == null)
                {
                    continue;
                }
                var tc = kvp.Value.entity.transform;

                if(_boneTransformsHi.TryGetValue(kvp.Key, out var selfBoneTransform))
                {
                    tc.localPosition = selfBoneTransform.localPosition;
                    tc.localRotation = selfBoneTransform.localRotation;
                }
            }
            _humanoidComponent.entity.root.transform.UnFreezeInternalUpdate();
        }

        /// <summary>
        /// Subtracts dt from each positive timeout; the flag stays true if any timeout was still
        /// positive before this tick. Example: timeout 0.1 and dt 0.2 give -0.1 with the flag true;
        /// the next tick finds nothing positive and sets it false.
        /// </summary>
        public void UpdateTransformsTimeout(float dt)
        {
            if(_areDirtyTransformsLo)
            {
                var newDirty = false;
                foreach(var kvp in _boneTransformsLo)
                {
                    if(kvp.Value.timeout > Time.zero)
                    {
                        kvp.Value.timeout -= dt;
                        newDirty = true;
                    }
                }
                _areDirtyTransformsLo = newDirty;
            }
        }

        /// <summary>
        /// Each bone is read as a full snapshot of local and world position and rotation plus lossy
        /// scale.
        /// </summary>
        public void ReadTransformsFromTransformComponents()
        {
            if(_areDirtyTransformsHi || _areDirtyTransformsLo)
                ApplyChangesToTransformComponents(); //Prevent TransformComponent overwriting local transforms before we can read from it
            foreach(var kvp in _humanoidComponent.entitybones)
            {
                var transformComponent = kvp.Value.entity?.transform;
                if(transformComponent == null)
                    continue;

                // Existing read entries are updated in place. The Hi and Lo TryAdd calls below run
                // only when the read cache lacks the bone, and TryAdd does not overwrite entries
                // that the Hi copy methods created earlier.
                if(_boneTransformsRead.ContainsKey(kvp.Key))
                {
                    _boneTransformsRead[kvp.Key].Set(
                        transformComponent.localPosition,
                        transformComponent.localRotation,
                        transformComponent.position,
                        transformComponent.rotation,
                        transformComponent.lossyScale);
                }
                else
                {
                    // Three separate Transform objects are created, so the read, Hi and Lo entries
                    // start from the same pose but change independently.
                    var transform = new Transform() { bodyPart = (int)kvp.Key };
                    transform.Set(
                        transformComponent.localPosition,
                        transformComponent.localRotation,
                        transformComponent.position,
                        transformComponent.rotation,
                        transformComponent.lossyScale);
                    _boneTransformsRead.TryAdd(kvp.Key, transform);

                    transform = new Transform() { bodyPart = (int)kvp.Key };
                    transform.Set(
                        transformComponent.localPosition,
                        transformComponent.localRotation,
                        transformComponent.position,
                        transformComponent.rotation,
                        transformComponent.lossyScale);
                    _boneTransformsHi.TryAdd(kvp.Key, transform);

                    transform = new Transform() { bodyPart = (int)kvp.Key };
                    transform.Set(
                        transformComponent.localPosition,
                        transformComponent.localRotation,
                        transformComponent.position,
                        transformComponent.rotation,
                        transformComponent.lossyScale);
                    _boneTransformsLo.TryAdd(kvp.Key, transform);
                }
            }
        }

        /// <summary>
        /// Returns a new array holding the cached Hi Transform objects themselves, in the
        /// dictionary's enumeration order, which follows no bone order.
        /// </summary>
        public Transform[] GetHiPoseTransforms()
        {
            return _boneTransformsHi.Values.ToArray();
        }
    }
}
