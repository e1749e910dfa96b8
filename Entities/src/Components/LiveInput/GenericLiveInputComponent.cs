/*
 * A minimal live input component: CreateNewLiveAction wraps the owning entity's
 * AnimatableComponent in a GenericLiveAction named after the entity.
 */
using Entities.Animation.Actions.LiveActions;
using Entities.Components.Animation;
using Entities.JalvorixCaptureTools.InputFrameBuffers;
using MessagePack;

namespace Entities.Components.LiveInput
{
    public class GenericLiveInputComponent : BaseLiveInputComponent
    {
        [IgnoreMember] public override string FriendlyName => "Generic Live Input";
        [IgnoreMember] public override string animatableKey => "GenericKey";
        
        /// <summary>
        /// Sets only the target component; it registers no named reference and initializes no
        /// constraints on the action.
        /// </summary>
        public override BaseLiveAction CreateNewLiveAction(LiveInputFrameBuffer liveInputFrameBuffer)
        {
            var e = entity;
            var animatableComponent = e.GetComponent<AnimatableComponent>();
            var liveAction = new GenericLiveAction(e.name);
            liveAction.liveTargetReference.component = animatableComponent;
            return liveAction;
        }
    }
}
