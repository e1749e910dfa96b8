/*
 * Creates and keys the root layer of an actor clip. AddRootLayer builds a time-action layer aimed
 * at the clip's main target, keys its visibility states and inserts it first. KeyRootTransform
 * moves the actor's root to a world position and keys its local position on that layer, creating
 * the layer first when autoCreate is set. UnKeyRootTransform removes that key. Command lists
 * passed in are handed on to the insertion and keying calls.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.Layers;
using Entities.Components;
using JetBrains.Annotations;

namespace Entities.Animation
{
    public static class ActorClipExtensions
    {
        /// <summary>
        /// Throws ArgumentNullException when the clip has no main target NewtonComponent, so
        /// callers that may lack one must check first.
        /// </summary>
        public static BaseLayer AddRootLayer<T>([NotNull] T actorClip, [CanBeNull] List<object> bundledCommands, [CanBeNull] List<object> undoBundledCommands) where T: BaseClip, IActorClip
        {
            //root will only be added if there's a mainTarget newton set for the actorClip
            var mainTargetNewton = actorClip.GetMainTargetNewton() ?? throw new ArgumentNullException($"A live action clip {actorClip.name} doesn't have a main target");
            
            var action = new TimeAction { name = "Root Layer" };
            var layer = new TimeActionInstanceLayer(action);
            layer.SetMainTarget(mainTargetNewton.animatableComponent);
            //key visibility states on all cases so the root layer always sets the entity visibility to true when entering playback actorClip
            action.ClearAndKeyProperty(mainTargetNewton.animatableComponent.entityVisibilityState, mainTargetNewton.animatableComponent, "*MainTarget*", nameof(mainTargetNewton.animatableComponent.entityVisibilityState));
            action.ClearAndKeyProperty(mainTargetNewton.animatableComponent.HumanoidMeshVisibilityState, mainTargetNewton.animatableComponent, "*MainTarget*", nameof(mainTargetNewton.animatableComponent.HumanoidMeshVisibilityState));

            // Index 0 places the root layer ahead of every existing layer.
            return actorClip.InsertLayer(0, layer, bundledCommands, undoBundledCommands);
        }
        
        /// <summary>
        /// Returns silently when there is no main target. When autoCreate is false and no root
        /// layer exists, it throws ArgumentNullException instead.
        /// </summary>
        public static void KeyRootTransform(IActorClip actorClip,
            Vector3 worldPosition,
            List<object> creationBundledCommands,
            List<object> editBundledCommands,
            List<object> undoCreationBundledCommands,
            List<object> undoEditBundledCommands,
            bool autoCreate = true)
        {
            var newtonComponent = actorClip.GetMainTargetNewton();

            if (newtonComponent == null)
            {
                return;
            }
            
            if (autoCreate)
            {
                actorClip.AddRootLayerIfNotExist(creationBundledCommands, undoCreationBundledCommands);
            }

            var rootLayer = actorClip.GetRootLayer() ?? throw new ArgumentNullException("KeyRootTransform, failed to get a root layer");
            var rootAction = (TimeAction)rootLayer.action;


            // set the position the user intended
            var transform = newtonComponent.entity.root.transform;
            // The world position is set before keying, so the key records the local position that
            // results from it.
            transform.SetWorldPosition(worldPosition);
            transform.KeyThis(nameof(transform.localPosition), rootAction, "*MainTarget*", creationBundledCommands, editBundledCommands, undoCreationBundledCommands, undoEditBundledCommands);
        }

        /// <summary>
        /// Throws ArgumentNullException when there is no root layer; it never creates one.
        /// </summary>
        public static void UnKeyRootTransform(IActorClip actorClip, List<object> bundledCommands, List<object> undoBundledCommands)
        {
            var newtonComponent = actorClip.GetMainTargetNewton();

            if (newtonComponent == null)
            {
                return;
            }

            var rootLayer = actorClip.GetRootLayer() ?? throw new ArgumentNullException("KeyRootTransform, failed to get a root layer");
            var rootAction = (TimeAction)rootLayer.action;


            var transform = newtonComponent.entity.root.transform;
            transform.UnKeyThis(nameof(transform.localPosition), rootAction, "*MainTarget*", bundledCommands, undoBundledCommands);
        }
    }
}
