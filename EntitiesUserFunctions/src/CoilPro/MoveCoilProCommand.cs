/*
 * Moves a coil pro entity and the actors attached to it as one continuous group. The constructor
 * records each attached actor's hip-root position relative to the coil's world position, then
 * InitCommands builds child commands in a fixed order: the coil transform move, a custom-height
 * change set to the target Y, and one move per actor to the target plus its offset. Update
 * rebuilds its value array in that same order, so the two must change together.
 */
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.ClipPlayer;
using Entities.Animation.Layers;
using Entities.Helper;
using System;
using System.Linq;
using EntitiesUserFunctions.Commands.Transform;
using System.Numerics;
using Entities.Components;
using Entities.Components.LiveInput;
using EntitiesUserFunctions.Interfaces;
using Entities.Components.Animation;
using EntityTypes.Animation;

namespace EntitiesUserFunctions.Commands.CoilPro
{
    public class MoveCoilProCommand : BundleContinuousCommand
    {
        private readonly CoilProComponent _component;
        /// <summary>
        /// Not readonly because Update replaces the target on every continuous change.
        /// </summary>
        private Vector3 _position;
        private readonly NewtonComponent[] _actors;
        /// <summary>
        /// Parallel to _actors: offset i belongs to actor i and is fixed at construction.
        /// </summary>
        private readonly Vector3[] _actorOffsets;
        private readonly bool _isLocal;
        private readonly bool _addAKey;

        public MoveCoilProCommand(CoilProComponent component, Vector3 newPosition)
            : this(component, newPosition, isLocal: true, addAKey: false) { }

        public MoveCoilProCommand(TransformComponent component, bool isLocal, bool addAKey)
            : this(component.entity.GetComponent<CoilProComponent>(), component.position, isLocal, addAKey) { }

        public MoveCoilProCommand(CoilProComponent component, Vector3 newPosition, bool isLocal = true,
            bool addAKey = false)
        {
            _component = component ?? throw new ArgumentNullException(nameof(component));
            _position = newPosition;
            var coilPreviousPosition = _component.GetWorldPosition();

            _actors = CoilProHelper.GetCoilProAttachedActors(_component, false).ToArray();
            // With no attached actors the offsets array is empty, so every loop over actors does
            // nothing.
            if (_actors != null && _actors.Length != 0)
            {
                _actorOffsets = new Vector3[_actors.Length];
                for (var i = 0; i < _actors.Length; i++)
                {
                    var actorPrevPos = _actors[i].humanoidComponent.GetBoneEntity(HumanBodyBone.HIPS)
                        .root.transform.position;
                    // Example: actor hip root at (3,0,2) and coil at (1,0,1) give offset (2,0,1);
                    // moving the coil to (5,0,5) then targets that actor at (7,0,6).
                    _actorOffsets[i] = actorPrevPos - coilPreviousPosition;
                }
            }
            else
            {
                _actorOffsets = Array.Empty<Vector3>();
            }

            _isLocal = isLocal;
            _addAKey = addAKey;

            // Runs last because it reads _isLocal, _addAKey and the offsets assigned above.
            InitCommands();
        }

        protected override void InitCommands()
        {
            var moveCoilPro = new TransformPositionCommand(_component.entity.transform, _position, _isLocal, _addAKey)
                { MoveInGroundPlane = false };
            Commands.Add(moveCoilPro);
            Commands.Add(new ChangeCoilProCustomHeightCommand(_component, _position.Y));

            for (var i = 0; i < _actors.Length; i++)
            {
                var actorComponent = _actors[i];
                // An attached actor without a clip stops construction with an exception.
                if (!WorldHelper.TryGetActorClip(actorComponent.entity, out var actorClip)) throw new NullReferenceException(nameof(actorClip));
                var mainLayer = actorClip.GetRootLayer();
                if (mainLayer == null)
                {
                    // The missing root layer is inserted and run right away, before the actor's
                    // move is built, so that move can target the new layer's action.
                    Do(new InsertNewLayerCommand(actorClip as BaseClip, typeof(TimeActionInstanceLayer), 0,
                        "Root Layer", actorComponent.animatableComponent), false);
                    mainLayer = actorClip.GetRootLayer();
                }

                var actorRoot = actorComponent.humanoidComponent.GetBoneEntity(HumanBodyBone.HIPS).root.transform;
                // Actor moves stay in the ground plane while the coil move does not, and each one
                // is recorded on the root layer's time action.
                var moveActorCommand = new TransformPositionCommand(actorRoot,
                    _position + _actorOffsets[i], _isLocal, _addAKey,
                    mainLayer.action as TimeAction, "*MainTarget*") { MoveInGroundPlane = true };
                Commands.Add(moveActorCommand);
            }
        }

        protected override void Do()
        {
            DoCommands();
        }

        public override bool Update(object newValue, bool updateNewValue = true)
        {
            _position = (Vector3)newValue;
            // Index 0 feeds the coil move, 1 the height change, and i + 2 the move of actor i,
            // matching the order of Commands from InitCommands.
            var commandsUpdateValues = new object[2 + _actors.Length];
            commandsUpdateValues[0] = _position;
            commandsUpdateValues[1] = _position.Y;
            for (var i = 0; i < _actors.Length; i++)
            {
                commandsUpdateValues[i + 2] = _position + _actorOffsets[i];
            }

            return UpdateCommands(commandsUpdateValues, updateNewValue);
        }

        public void UpdatePosition(Vector3 position)
        {
            Update(position);
        }
    }
}
