/*
 * Binds a custom character to an actor as one undoable bundle of sub-commands. It first detaches
 * the character from any actor that already wears it as a retargeted skin. It then makes sure the
 * actor has a RetargetedSkinSourceComponent, shows the actor, hides the character, points the
 * component at the character and optionally notifies a callback. Do stores each sub-command's
 * handle in a field, and Undo walks those fields back in roughly reverse order, so Undo depends on
 * the state Do left behind. A null field marks a step that Do skipped.
 */
using System;
using System.Linq;
using System.Numerics;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Helper.Enums;
using Entities.Persistence;
using EntitiesUserFunctions;
using EntitiesUserFunctions.Commands;
using EntitiesUserFunctions.Commands.CustomCharacterRetargeting;
using EntitiesUserFunctions.Interfaces;

namespace StudioRuntimes.StudioUserFunctions
{
    public class RetargetCustomCharacterToActorCommand : BundleCommands
    {
        private readonly World _world;
        private readonly NewtonComponent _actor;
        private readonly AnimatableComponent _character;

        private readonly ActorSkinUpdated _onActorRetargetUpdatedCallback;

        /// <summary>
        /// Set only when Do finds another actor's skin source already targeting this character; it
        /// decides which branch Undo takes.
        /// </summary>
        private bool _hasExistingSkin = false;

        private ICommand _existingSkinEvent;
        private ICommand _existingSkinClearTarget;
        private ICommand _existingSkinRemoveComponent;

        private ICommand _addComponent;
        private ICommand _setTargetPositionOffset;
        private ICommand _setTarget;

        private ICommand _event;

        private ICommand _setPreviousActorVisibility;
        private ICommand _setPreviousCharacterVisibility;
        private ICommand _setPreviousCharacterMeshVisibility;
        private ICommand _setNewActorVisibility;
        private ICommand _setNewCharacterVisibility;
        private ICommand _setNewCharacterMeshVisibility;

        public RetargetCustomCharacterToActorCommand(World world, NewtonComponent actor, AnimatableComponent character, ActorSkinUpdated onActorRetargetUpdatedCallback)
        {
            _world = world ?? throw new ArgumentNullException(nameof(world));
            _actor = actor ?? throw new ArgumentNullException(nameof(actor));
            _character = character ?? throw new ArgumentNullException(nameof(character));

            // Optional: when null, neither event command is created and both event fields stay
            // null.
            _onActorRetargetUpdatedCallback = onActorRetargetUpdatedCallback;
        }

        protected override void Do()
        {

            // Scans every component in the world for a RetargetedSkinSourceComponent whose target
            // is valid and is this exact character instance, by reference rather than by equality.
            var existingSkin = _world.Indexer.Components.FirstOrDefault(c =>
                c is RetargetedSkinSourceComponent { target: { IsValid: true, component: var target } } && ReferenceEquals(target, _character));
            if (existingSkin != null)
            {
                _hasExistingSkin = true;
                var existingSkinComponent = (RetargetedSkinSourceComponent)existingSkin;
                // The actor that currently wears the character is hidden, because it is about to
                // lose its skin.
                var otherActor = existingSkin.entity.GetComponent<NewtonComponent>();
                _setPreviousActorVisibility = Do(new ChangeEntityVisibilityCommand(otherActor.animatableComponent, EntityVisibilityState.HIDE));
                _existingSkinClearTarget = Do(new SetRetargetedSkinTargetCommand(existingSkinComponent, null));
                _existingSkinRemoveComponent = Do(new RemoveComponentCommand(existingSkinComponent));
                if (_onActorRetargetUpdatedCallback != null)
                {
                    // Uses the same argument order as the event below: actor, outgoing target,
                    // incoming target. The first and third actions report the character leaving
                    // otherActor, and the second reports it coming back.
                    _existingSkinEvent = Do(new GenericActionCommand(
                        () => { _onActorRetargetUpdatedCallback.Invoke(otherActor, _character, null); },
                        () => { _onActorRetargetUpdatedCallback.Invoke(otherActor, null, _character); },
                        () => { _onActorRetargetUpdatedCallback.Invoke(otherActor, _character, null); }));
                }
            }


            var existingRetargetedSkinSourceComponent = _actor.entity.GetComponent<RetargetedSkinSourceComponent>();
            AnimatableComponent previousTarget = null;
            if (existingRetargetedSkinSourceComponent == null)
            {
                // AddComponentCommand takes only a type, so the new instance has to be fetched
                // again afterwards.
                _addComponent = Do(new AddComponentCommand(_actor.entity, typeof(RetargetedSkinSourceComponent)));
                existingRetargetedSkinSourceComponent = _actor.entity.GetComponent<RetargetedSkinSourceComponent>();
            }
            else
            {
                // An invalid target counts as no previous target, so nothing is restored for it
                // below.
                previousTarget = existingRetargetedSkinSourceComponent.target.IsValid
                    ? existingRetargetedSkinSourceComponent.target.component
                    : null;
            }

            if (previousTarget != null)
            {
                // The character the actor wore before becomes visible again, with its humanoid
                // mesh switched off.
                _setPreviousCharacterVisibility = Do(new ChangeEntityVisibilityCommand(previousTarget, EntityVisibilityState.SHOW));
                _setPreviousCharacterMeshVisibility = Do(new ChangeHumanoidMeshVisibilityCommand(previousTarget, MeshVisibilityState.Off));
            }

            _setNewActorVisibility = Do(new ChangeEntityVisibilityCommand(_actor.animatableComponent, EntityVisibilityState.SHOW));
            _setNewCharacterVisibility = Do(new ChangeEntityVisibilityCommand(_character, EntityVisibilityState.HIDE));
            // The new character's mesh visibility copies whatever state the actor's animatable
            // component has.
            _setNewCharacterMeshVisibility = Do(new ChangeHumanoidMeshVisibilityCommand(_character, _actor.animatableComponent.HumanoidMeshVisibilityState));

            if (_character.entity.TryGetComponent<RetargetedSkinConfigurationsComponent>(out var retargetedSkinConfigurationsComponent))
            {
                // A fixed offset of one unit along X.
                var worldOffset = Vector3.UnitX;
                _setTargetPositionOffset = Do(new ChangeRetargetedSkinPositionOffsetCommand(retargetedSkinConfigurationsComponent,
                    worldOffset));
            }

            // Refers here either to the actor's existing component or to the one just added.
            _setTarget = Do(new SetRetargetedSkinTargetCommand(existingRetargetedSkinSourceComponent, _character));

            if (_onActorRetargetUpdatedCallback != null)
            {
                _event = Do(new GenericActionCommand(() =>
                    _onActorRetargetUpdatedCallback.Invoke(_actor, previousTarget, _character),
                    () => _onActorRetargetUpdatedCallback.Invoke(_actor, _character, previousTarget),
                    () => _onActorRetargetUpdatedCallback.Invoke(_actor, previousTarget, _character)));
            }
        }

        protected override void Undo()
        {
            // The steps are reversed in the opposite order from Do, with the notification first.
            if (_event != null)
                Undo(_event);

            Undo(_setTarget);

            Undo(_setNewActorVisibility);
            Undo(_setNewCharacterVisibility);
            Undo(_setNewCharacterMeshVisibility);

            if (_setTargetPositionOffset != null)
                Undo(_setTargetPositionOffset);

            // The added component is removed only after its target has already been reverted by
            // the step above.
            if (_addComponent != null)
                Undo(_addComponent);

            if (_hasExistingSkin)
            {
                // The removal of the previous owner's component is undone before its target is
                // restored, because the target command acts on that component.
                Undo(_existingSkinRemoveComponent);
                Undo(_existingSkinClearTarget);
                Undo(_setPreviousActorVisibility);
                if (_existingSkinEvent != null)
                    Undo(_existingSkinEvent);
            }
            else
            {
                // No other actor held the character, so it is freed instead. Its humanoid goes
                // back to the reference pose and its unpaired offset moves to a free position from
                // the world. These commands run directly and are not stored in any field.
                if (_character.entity.TryGetComponent<HumanoidComponent>(out var humanoid))
                {
                    new RestoreToReferencePoseCommand(humanoid).Do();
                }

                if (_character.entity.TryGetComponent<UnpairedRetargetedSkinOffsetComponent>(out var unpairedComponent))
                {
                    var world = _character.entity.world as World;

                    new SetUnpairedPositionOffsetCommand(unpairedComponent,
                        world.GetFreeNewtonPosition()).Do();
                }
            }

            // Do assigns both of these commands together, so a single check covers both of them.
            if (_setPreviousCharacterVisibility != null)
            {
                Undo(_setPreviousCharacterMeshVisibility);
                Undo(_setPreviousCharacterVisibility);
            }
        }
    }
}
