/*
 * A layer whose time action comes from a live action reference rather than being owned directly,
 * and which forwards that action's animatable add and remove events to the base layer's handlers.
 * When the reference switches actions, the handlers move from the old action to the new one.
 * Deserialize rebuilds the reference from the world and rewires both the reference and the action
 * subscriptions. Dispose removes those subscriptions.
 */
using Entities.Abstractions.Events;
using Entities.Animation.Actions;
using Entities.Animation.Actions.LiveActions;
using Entities.Persistence.IWorld;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;

namespace Entities.Animation.Layers
{
    [MessagePackObject]
    public class LiveTimeActionReferenceLayer : BaseTimeActionLayer
    {
        [IgnoreMember]
        public override BaseAction action => reference.action;

        [Key("reference")]
        [ExposedProperty("Action")]
        public LiveActionReference<BaseLiveAction> reference { get; private set; } = new LiveActionReference<BaseLiveAction>();
        
        public LiveTimeActionReferenceLayer() : base()
        {
            // Subscribing here means a later SetReference moves the animatable event handlers onto
            // whichever action is newly referenced.
            reference.onValueChange += Reference_onValueChange;
        }
        
        [IgnoreMember]
        public override TimeAction typedAction => reference.action;
        
        /// <summary>
        /// Removes current action reference and sets new action reference
        /// </summary>
        /// <param name="timeAction"></param>
        public void SetReference(BaseLiveAction timeAction)
        {
            reference.SetAction(timeAction);
        }

        private void Reference_onValueChange(
            object sender,
            EventArgsMultiple<BaseLiveAction> eventArgs)
        {
            // The old action is detached first so it stops reaching this layer once it has been
            // replaced.
            if (eventArgs.previousValue != null)
            {
                eventArgs.previousValue.animatables.onItemAdded -= Action_OnAnimatableAdded;
                eventArgs.previousValue.animatables.onItemRemoved -= Action_OnAnimatableRemoved;
            }

            OnActionSet();
            if (eventArgs.nextValue != null)
            {
                eventArgs.nextValue.animatables.onItemAdded += Action_OnAnimatableAdded;
                eventArgs.nextValue.animatables.onItemRemoved += Action_OnAnimatableRemoved;
            }
        }

        /// <inheritdoc />
        public override void Deserialize(IWorldOfEntities world)
        {
            base.Deserialize(world);
            this.reference.Deserialize((WorldBase)world);
            OnActionSet();
            // Removing before adding leaves exactly one subscription even when the constructor's
            // handler is already attached, since removing an absent handler does nothing.
            reference.onValueChange -= Reference_onValueChange;
            reference.onValueChange += Reference_onValueChange;
            //setup initial
            if (this.reference.action != null)
            {
                // The current action's events are wired directly here with the same
                // remove-then-add pattern, so repeated calls keep a single subscription each.
                this.reference.action.animatables.onItemAdded -= this.Action_OnAnimatableAdded;
                this.reference.action.animatables.onItemAdded += this.Action_OnAnimatableAdded;
                this.reference.action.animatables.onItemRemoved -= this.Action_OnAnimatableRemoved;
                this.reference.action.animatables.onItemRemoved += this.Action_OnAnimatableRemoved;
            }
        }
        /// <inheritdoc />
        public override void Dispose()
        {
            base.Dispose();
            // Detaches from both the reference and the current action so neither keeps calling
            // into this disposed layer.
            reference.onValueChange -= Reference_onValueChange;
            if (reference.action != null)
            {
                reference.action.animatables.onItemAdded -= Action_OnAnimatableAdded;
                reference.action.animatables.onItemRemoved -= Action_OnAnimatableRemoved;
            }
        }
        /// <inheritdoc />
        public override void ResolveDependencies(IWorldOfEntities world)
        {
            base.ResolveDependencies(world);
            this.reference.Deserialize((WorldBase)world);
        }


    }
}
