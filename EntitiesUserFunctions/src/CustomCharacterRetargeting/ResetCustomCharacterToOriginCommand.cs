/*
 * Moves a custom character back to its origin by bundling two commands: one sets its position
 * offset to zero and the other sets its scale-based position offset to zero. Both are passed,
 * position offset first, to the base class's Do helper with true.
 */
using System;
using System.Numerics;
using Entities.Components.Animation;
using EntitiesUserFunctions.Interfaces;

namespace EntitiesUserFunctions.Commands.CustomCharacterRetargeting
{
    public class ResetCustomCharacterToOriginCommand : BundleCommands
    {
        private readonly RetargetedSkinConfigurationsComponent _retargetedSkinConfigurationsComponent;

        public ResetCustomCharacterToOriginCommand(RetargetedSkinConfigurationsComponent retargetedSkinConfigurationsComponent)
        {
            _retargetedSkinConfigurationsComponent = retargetedSkinConfigurationsComponent ?? throw new ArgumentNullException(nameof(retargetedSkinConfigurationsComponent));
        }

        protected override void Do()
        {
            // Each sub-command reads the component's current offset when it is constructed here,
            // so undoing restores the offsets present at reset time, not those from when this
            // bundle was created.
            Do(new ChangeRetargetedSkinPositionOffsetCommand(_retargetedSkinConfigurationsComponent, Vector3.Zero), true);
            Do(new ChangeRetargetedSkinScalePositionOffsetCommand(_retargetedSkinConfigurationsComponent, Vector3.Zero), true);
        }
    }
}
