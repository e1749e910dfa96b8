using Entities;
using Entities.Animation;
using Entities.Components;
using EntitiesUserFunctions;
using EntitiesUserFunctions.Commands.CustomCharacterRetargeting;
using EntitiesUserFunctions.Commands.Transform;
using System;
using System.Numerics;

namespace StudioRuntimes.TransformHandles.Position
{
    /// <summary>
    /// Custom position handle for a driven Actor,
    /// which will write the offset to the root motion transform of the Actor for the final actor pose during playback and not the actual transform.
    /// </summary>
    public class ActorRootOffsetPositionHandle : BaseHandle<Vector3>, ITransformHandle
    {
        public TransformComponent TargetTransformComponent { get; }
        private readonly ActorClip _actorClip;
        private StoreRootTransformPositionCommand _rootTransformPositionCommand => Command as StoreRootTransformPositionCommand;

        public ActorRootOffsetPositionHandle(IStudioCommandStack commandStack, TransformComponent transform, ActorClip actorClip) : base(commandStack)
        {
            TargetTransformComponent = transform ?? throw new ArgumentNullException(nameof(transform));
            _actorClip = actorClip ?? throw new ArgumentNullException(nameof(actorClip));
        }

        /// <summary>
        /// The current value is the clip's root position, not the transform's. Change detection and
        /// undo therefore track the clip.
        /// </summary>
        public override Vector3 GetCurrentValue() => _actorClip.rootPosition;

        protected override void UpdateValue(Vector3 newValue)
        {
            // The clip offset is stored through the command, and the transform is moved as well so
            // the change is visible immediately.
            _rootTransformPositionCommand.UpdatePosition(newValue);
            TargetTransformComponent.SetWorldPosition(newValue);
        }

        protected override ICommand CreateCommand(Vector3 originalValue) => new StoreRootTransformPositionCommand(_actorClip, originalValue);
    }
}
