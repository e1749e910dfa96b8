/*
 * Detaches a retargeted custom character from an actor as one bundled, undoable step. Do runs each
 * change through the base class's Do and keeps the returned sub-commands in fields so Undo can
 * reverse them. Undo restores the skin component and its target first, because it then reads that
 * component back from the actor to recompute the stored position offset.
 */
using System;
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
	public class RemoveRetargetCustomCharacterFromActorCommand : BundleCommands
	{
		private readonly NewtonComponent _actor;
		private readonly ActorSkinUpdated _onActorRetargetUpdatedCallback;
		private ICommand _setTargetNull;
		private ICommand _removeComponent;
		private ICommand _event;
		private ICommand _setCharacterVisibilityState;
		private ICommand _setCharacterMeshVisibilityState;

		private ICommand _setActorVisibilityState;

		public RemoveRetargetCustomCharacterFromActorCommand(NewtonComponent actor, ActorSkinUpdated onActorRetargetUpdatedCallback)
		{
			_actor = actor ?? throw new ArgumentNullException(nameof(actor));
			_onActorRetargetUpdatedCallback = onActorRetargetUpdatedCallback;
		}

		protected override void Do()
		{
			var retargetedSkin = _actor.entity.GetComponent<RetargetedSkinSourceComponent>();
			var animatable = retargetedSkin.target.component;

			// RESTORE UNPAIRED OFFSET (if any)
			if (animatable.entity.TryGetComponent(out UnpairedRetargetedSkinOffsetComponent unpairedOffset))
			{
				// The character is moved to a free position given by the world before it is
				// unpaired.
				var targetPosition = ((World) animatable.entity.world).GetFreeNewtonPosition();
				Do(new SetUnpairedPositionOffsetCommand(unpairedOffset, targetPosition));
			}

			_setTargetNull = Do(new SetRetargetedSkinTargetCommand(retargetedSkin, null));
			// Clearing the target comes before removing the component; Undo reverses these two in
			// the opposite order.
			_removeComponent = Do(new RemoveComponentCommand(retargetedSkin));
			_setCharacterVisibilityState =
				Do(new ChangeEntityVisibilityCommand(
					animatable, EntityVisibilityState.HIDE));
			_setCharacterMeshVisibilityState = Do(new ChangeHumanoidMeshVisibilityCommand(animatable,
				MeshVisibilityState.SelectedSoftColor));
			_setActorVisibilityState = Do(new ChangeEntityVisibilityCommand(_actor.animatableComponent,
				EntityVisibilityState.SHOW));

			if (animatable.entity.TryGetComponent(out HumanoidComponent humanoid))
				Do(new RestoreToReferencePoseCommand(humanoid));

			// The unpaired offset component is created if needed, and its Offset becomes the
			// character's local position.
			var unpaired = animatable.entity.AddComponentIfNotExist<UnpairedRetargetedSkinOffsetComponent>();
			animatable.entity.transform.SetLocalPosition(unpaired.Offset);

			if (_onActorRetargetUpdatedCallback != null)
			{
				// The three actions pass the character as the second callback argument, then as
				// the third, then as the second again.
				_event = Do(new GenericActionCommand(() => { _onActorRetargetUpdatedCallback(_actor, animatable, null); },
					() => { _onActorRetargetUpdatedCallback(_actor, null, animatable); },
					() => { _onActorRetargetUpdatedCallback(_actor, animatable, null); }));
			}
		}

		protected override void Undo()
		{
			Undo(_removeComponent);

			Undo(_setTargetNull);
			Undo(_setActorVisibilityState);
			Undo(_setCharacterMeshVisibilityState);
			Undo(_setCharacterVisibilityState);

			// checking if the old offset still exists
			var retargetedSkin = _actor.entity.GetComponent<RetargetedSkinSourceComponent>();
			var animatable = retargetedSkin.target.component;
			if (animatable.entity.TryGetComponent(out RetargetedSkinConfigurationsComponent cfcOffset))
			{
				// The offset is the character's world position minus the actor's: a character at
				// (3,0,0) and an actor at (1,0,0) give (2,0,0).
				var newPathOffset = animatable.entity.transform.position - _actor.entity.transform.position;
				var changeOffsetCommand = new ChangeRetargetedSkinPositionOffsetCommand(cfcOffset, newPathOffset);
				// This command runs directly rather than through the bundle, and its path and
				// values are appended to undoValues only when Do returns true.
				var result = changeOffsetCommand.Do();
				if (result)
				{
					undoValues.Add(changeOffsetCommand.doPath);
					undoValues.Add(changeOffsetCommand.doValues);
				}
			}

			if (_event != null)
				Undo(_event);
		}
	}
}
