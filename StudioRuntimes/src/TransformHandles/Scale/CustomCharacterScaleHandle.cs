/*
 * Scales the entity that holds the humanoid component found below the target transform, and keeps
 * the hip from drifting sideways. Each update clamps the scale, resizes through the command, and
 * measures how far the hip moved. It then stores an adjusted scale-based offset and moves the
 * whole target back by the same horizontal shift.
 */
using Entities;
using Entities.Components;
using Entities.Components.Animation;
using EntitiesUserFunctions;
using EntitiesUserFunctions.Commands.CustomCharacterRetargeting;
using System;
using System.Numerics;

namespace StudioRuntimes.TransformHandles.Scale
{
    public class CustomCharacterScaleHandle : BaseHandle<Vector3>, ITransformHandle
    {
        /// <summary>
        /// Scaling the Hip of a RetargetedSkin-to-Actor pair with correct position offsets to compensate for change in scale
        /// </summary>
        public TransformComponent TargetTransformComponent { get; }
        private readonly RetargetedSkinConfigurationsComponent _retargetedSkinConfigurationsComponent;
        private readonly Entity _scaleTarget;
        private readonly HumanoidComponent _humanoidComponent;

        private ScalePairedCustomCharacterCommand _scaleCommand => Command as ScalePairedCustomCharacterCommand;

        public CustomCharacterScaleHandle(IStudioCommandStack commandStack, TransformComponent transform, RetargetedSkinConfigurationsComponent retargetedSkinConfigurationsComponent) : base(commandStack)
        {
            TargetTransformComponent = transform ?? throw new ArgumentNullException(nameof(transform));
            _retargetedSkinConfigurationsComponent = retargetedSkinConfigurationsComponent ?? throw new ArgumentNullException(nameof(retargetedSkinConfigurationsComponent));
            // The humanoid is looked up among the children of the transform's entity; if there is
            // none, the constructor throws and no handle is created.
            if (!transform.entity.TryGetComponentInChildren(out _humanoidComponent)) throw new NullReferenceException($"Missing component {typeof(HumanoidComponent)}");
            _scaleTarget = _humanoidComponent.entity;
        }

        public override Vector3 GetCurrentValue() => _scaleTarget.transform.localScale;

        protected override void UpdateValue(Vector3 newValue)
        {
            newValue = Vector3.Clamp(newValue, TransformHandleFactory.MIN_TRANSFORM_SCALE, TransformHandleFactory.MAX_TRANSFORM_SCALE);

            // Reading the hip's world position before and after the resize isolates the shift
            // caused by scaling alone; for example, a hip moving from (0.2, 1, 0) to (0.3, 1.1, 0)
            // gives an offset of (0.1, 0, 0) once Y is zeroed.
            var origPos = _humanoidComponent.hip.entity.transform.position;
            _scaleCommand.Resize(newValue);
            var afterPos = _humanoidComponent.hip.entity.transform.position;

            var offsetPos = afterPos - origPos;
            // Ignore Y offsets
            offsetPos.Y = 0.0f;
            // The new offset is the component's current scale-based offset minus the horizontal
            // shift measured in this update.
            _scaleCommand.UpdateScalePositionOffset(_retargetedSkinConfigurationsComponent.ScaleBasedPositionOffset - offsetPos);

            // Compensate for moving hip in entire skin position
            TargetTransformComponent.SetWorldPosition(TargetTransformComponent.position - offsetPos);
        }

        /// <summary>
        /// originalValue is unused; the command is built only from the scale target and the
        /// configuration component.
        /// </summary>
        protected override ICommand CreateCommand(Vector3 originalValue) => new ScalePairedCustomCharacterCommand(_scaleTarget, _retargetedSkinConfigurationsComponent);
    }
}
