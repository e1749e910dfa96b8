/*
 * Extends IClip with accessors and presence checks for root, body, hand and face layers. It also
 * covers device-layer queries, snap-space state and keying of the root transform.
 */
using System.Collections.Generic;
using System.Numerics;
using Entities.Animation.Actions;
using Entities.Animation.Layers;
using Entities.Components;

namespace Entities.Animation
{
    /// <summary>
    /// A clip that animates an actor: a root layer and layers for body, hands and face.
    /// </summary>
    public interface IActorClip : IClip
    {
        BaseLayer GetRootLayer();
        TimeAction GetRootAction();
        BaseLayer GetBodyLayer();
        BaseLayer GetLeftHandLayer();
        BaseLayer GetRightHandLayer();
        BaseLayer GetFaceLayer();
        bool HasBodyLayer();
        bool HasLeftHandLayer();
        bool HasRightHandLayer();
        bool HasFaceLayer();
        bool HasCoilProLayer();
        bool HasDiagnosticDeviceLayers();
        bool HasAnyLiveDeviceLayers();
        NewtonComponent GetMainTargetNewton();
        TimeAction GetActionForPoseCorrection();
        bool IsSnapspacingAllowed();
        /// <summary>
        /// Both TryGet methods pass the snap-space state out through an out parameter, with a bool
        /// as the result.
        /// </summary>
        bool TryGetIsSnapSpaceActive(out bool isActive);
        bool TryGetSnapSpaceValue(out float snapSpaceValue);
        /// <summary>
        /// Each editing method takes a list of command objects together with a matching undo list.
        /// </summary>
        BaseLayer AddRootLayerIfNotExist(List<object> bundledCommands, List<object> undoBundledCommands);
        /// <summary>
        /// Creation and editing each have their own command list and undo list; autoCreate defaults
        /// to true.
        /// </summary>
        void KeyRootTransform(Vector3 worldPosition, List<object> creationBundledCommands, List<object> editBundledCommands,
            List<object> undoCreationBundledCommands, List<object> undoEditBundledCommands, bool autoCreate = true);
        void UnKeyRootTransform(List<object> bundledCommands, List<object> undoBundledCommands);
    }
}
