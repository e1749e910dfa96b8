/*
 * Scales a paired custom character together with its scale-based position offset as one bundled
 * command that can be updated live. The constructor builds both sub-commands from the target's
 * current localScale and the component's current offset. Resize and UpdateScalePositionOffset then
 * push new values into those same sub-command instances while the edit runs.
 */
using System;
using System.Numerics;
using Entities;
using Entities.Components.Animation;
using EntitiesUserFunctions.Commands.Transform;
using EntitiesUserFunctions.Interfaces;

namespace EntitiesUserFunctions.Commands.CustomCharacterRetargeting
{
    public class ScalePairedCustomCharacterCommand : BundleCommands
    {
        private readonly TransformScaleCommand _setScaleCommand;
        private readonly ChangeRetargetedSkinScalePositionOffsetCommand _setPositionOffsetCommand;
        
        public ScalePairedCustomCharacterCommand(Entity scaleTarget, RetargetedSkinConfigurationsComponent retargetedSkinConfigurationsComponent)
        {
            // Both arguments are checked before either sub-command is built, so a null fails here
            // with the argument's name.
            if (scaleTarget == null)
            {
                throw new ArgumentNullException(nameof(scaleTarget));
            }

            if (retargetedSkinConfigurationsComponent == null)
            {
                throw new ArgumentNullException(nameof(retargetedSkinConfigurationsComponent));
            }
            
            _setScaleCommand = new TransformScaleCommand(scaleTarget.transform, scaleTarget.transform.localScale);
            // Passing the current offset as the new value means this sub-command's Do changes
            // nothing until UpdateScalePositionOffset supplies a new offset.
            _setPositionOffsetCommand = new ChangeRetargetedSkinScalePositionOffsetCommand(retargetedSkinConfigurationsComponent, retargetedSkinConfigurationsComponent.ScaleBasedPositionOffset);
        }

        protected override void Do()
        {
            // Scale runs before the offset, and both go through the base class's Do helper with
            // true.
            Do(_setScaleCommand, true);
            Do(_setPositionOffsetCommand, true);
        }
        
        public void Resize(Vector3 value)
        {
            _setScaleCommand.Resize(value);
        }
        
        public void UpdateScalePositionOffset(Vector3 value)
        {
            // UpdatePosition updates doValues, the stored offset and the component at once, so the
            // change shows immediately and Redo reuses it.
            _setPositionOffsetCommand.UpdatePosition(value);
        }
    }
}
