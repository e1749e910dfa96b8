/*
 * Implements the actor-clip interface for character clips with fixed answers. Snap spacing is
 * reported as unavailable, and the hand, face and device layer queries return null or false. The
 * body and root layer are both the first entry in the layer list. Keying and unkeying the root
 * transform are forwarded to ActorClipExtensions with this clip.
 */
using System;
using System.Numerics;
using Entities.Animation.Actions;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Components.Animation;
using MessagePack;
using JetBrains.Annotations;

namespace Entities.Animation
{
    [MessagePackObject]
    public class CharacterClip : AnimationClip, IActorClip
    {
        #region Snapspace
        public bool TryGetIsSnapSpaceActive(out bool isActive)
        {
            // Returning false reports that no snap-space state is available, and isActive is set
            // only to satisfy the out parameter.
            isActive = false;
            return false;
        }

        public bool TryGetSnapSpaceValue(out float snapSpaceValue)
        {
            // Returns false even though the out value is set to 20, so callers checking the result
            // treat the value as unavailable.
            snapSpaceValue = 20f;
            return false;
        }

        public bool IsSnapspacingAllowed() => false;

        #endregion

        #region Motion Params

        public NewtonComponent GetMainTargetNewton()
        {
            // Returns null when the main target has no entity or the entity lacks a
            // NewtonComponent.
            TryGetMainTargetEntityComponent(out NewtonComponent newton);
            return newton;
        }

        public TimeAction GetActionForPoseCorrection() => null;
        #endregion

        #region Layer Methods

        public BaseLayer GetBodyLayer()
        {
            var layers = GetLayers();
            // The body layer is simply index 0, so HasBodyLayer depends on that first entry being
            // non-null.
            return layers[0];
        }

        public BaseLayer GetLeftHandLayer() => null;

        public BaseLayer GetRightHandLayer() => null;

        public BaseLayer GetFaceLayer() => null;

        public bool HasBodyLayer() => GetBodyLayer() != null;

        public bool HasRightHandLayer() => GetRightHandLayer() != null;

        public bool HasLeftHandLayer() => GetLeftHandLayer() != null;

        public bool HasFaceLayer() => GetFaceLayer() != null;

        public bool HasCoilProLayer() => false;

        public bool HasDiagnosticDeviceLayers() => false;

        public bool HasAnyLiveDeviceLayers() => false;

        #endregion
        #region Root Layer & Action

        /// <summary>
        /// Returns the root layer for one body take.
        /// </summary>
        public BaseLayer AddRootLayerIfNotExist(System.Collections.Generic.List<object> bundledCommands = null, System.Collections.Generic.List<object> undoBundledCommands = null)
        {
            // Never creates a layer and ignores both command lists; it returns the same first
            // layer as GetRootLayer.
            return GetRootLayer();
        }

        public BaseLayer GetRootLayer()
        {
            var layers = GetLayers();
            return layers[0];
        }

        public TimeAction GetRootAction()
        {
            // Gives null when the root layer's action is not a TimeAction.
            return GetRootLayer().action as TimeAction;
        }

        #endregion

        //Used exclusively to mock IActorClip Signature
        public void KeyRootTransform(Vector3 worldPosition, System.Collections.Generic.List<object> creationBundledCommands, System.Collections.Generic.List<object> editBundledCommands, System.Collections.Generic.List<object> undoCreationBundledCommands, System.Collections.Generic.List<object> undoEditBundledCommands, bool autoCreate = true)
            => ActorClipExtensions.KeyRootTransform(this, worldPosition, creationBundledCommands, editBundledCommands, undoCreationBundledCommands, undoEditBundledCommands, autoCreate);

        /// <summary>
        /// Forwards to the shared extension, so the undo and redo lists are filled there.
        /// </summary>
        public void UnKeyRootTransform(System.Collections.Generic.List<object> bundledCommands = null, System.Collections.Generic.List<object> undoBundledCommands = null)
            => ActorClipExtensions.UnKeyRootTransform(this, bundledCommands, undoBundledCommands);
    }
}
