/*
 * Wraps one TimeAction as a layer. The constructors and SetTimeAction store the action, attach the
 * layer's add and remove handlers to its animatables, and then call OnActionSet. Deserialize
 * restores the base state and the action, reattaches the handlers and calls OnActionSet again.
 * Dispose detaches the handlers after base disposal. Both action and typedAction return the same
 * stored instance.
 */
using Entities.Animation.Actions;
using Entities.Persistence.IWorld;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using System;

namespace Entities.Animation.Layers
{
    /// <summary>
    /// Layer that owns one TimeAction and follows changes to its animatables.
    /// </summary>
    public class TimeActionInstanceLayer : BaseTimeActionLayer
    {
        /// <summary>
        /// IgnoreMember stops the action from being written twice, since it is already serialized
        /// once through timeAction under the "action" key.
        /// </summary>
        [IgnoreMember]
        public override BaseAction action => timeAction;

        [Key("action")]
        [ExposedProperty("Action")]
        public TimeAction timeAction { get; protected set; }
        
        /// <summary>
        /// MessagePack builds the layer through this constructor, which attaches no handlers;
        /// Deserialize attaches them afterwards.
        /// </summary>
        [SerializationConstructor]
        protected TimeActionInstanceLayer(): base()
        {
        }

        /// <summary>
        /// Creates a new named TimeAction and passes it to the TimeAction constructor, so the
        /// handlers are attached there.
        /// </summary>
        public TimeActionInstanceLayer(string actionName) : this(new TimeAction() { name=actionName })
        {

        }

        public TimeActionInstanceLayer(TimeAction timeAction)
        {
            SetTimeAction(timeAction);
        }

        /// <summary>
        /// Replacing the action does not unsubscribe from a previous one.
        /// </summary>
        public void SetTimeAction(TimeAction timeAction)
        {
            this.timeAction = timeAction;
            timeAction.animatables.onItemAdded += Action_OnAnimatableAdded;
            timeAction.animatables.onItemRemoved += Action_OnAnimatableRemoved;
            OnActionSet();
            
        }
        
        [IgnoreMember]
        public override TimeAction typedAction => timeAction;

        
        public override void Deserialize(IWorldOfEntities world)
        {
            base.Deserialize(world);
            // With a null action the handler steps are skipped, but OnActionSet still runs.
            timeAction?.Deserialize(world);
            if (timeAction != null)
            {
                // Removing before adding keeps each handler subscribed only once if Deserialize
                // runs more than once.
                timeAction.animatables.onItemAdded -= Action_OnAnimatableAdded;
                timeAction.animatables.onItemAdded += Action_OnAnimatableAdded;
                timeAction.animatables.onItemRemoved -= Action_OnAnimatableRemoved;
                timeAction.animatables.onItemRemoved += Action_OnAnimatableRemoved;
            }
            OnActionSet();
        }

        public override void Dispose()
        {
            base.Dispose();
            if (timeAction!=null) {
                timeAction.animatables.onItemAdded -= Action_OnAnimatableAdded;
                timeAction.animatables.onItemRemoved -= Action_OnAnimatableRemoved;
            }
        }
    }
}
