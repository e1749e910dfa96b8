/*
 * Holds a reference to a live action of type T as a Guid for serialization. Only actionId is
 * written by MessagePack, and Deserialize turns it back into the action by looking it up in a
 * world. While an action is held, the reference listens to the action's onGuidChange event, so
 * actionId follows the action's guid. SetAction moves that subscription and raises onValueChange
 * with the old and new action.
 */
using System;
using Entities.Abstractions.Events;
using Entities.Persistence;
using MessagePack;
using Serilog;
using IWorld = Entities.Persistence.IWorld;

namespace Entities.Animation.Actions.LiveActions
{
    [MessagePackObject]
    public class LiveActionReference<T> : IActionReference where T : BaseLiveAction
    {
        [Key("actionId")]
        public Guid actionId { get; private set; }

        [IgnoreMember]
        public T action { get; protected set; }

        [IgnoreMember]
        private readonly ILogger _logger;
        
        public event EventHandler<EventArgsMultiple<T>> onValueChange; 

        public Type GetActionType() => typeof(T);

        public LiveActionReference()
        {
            _logger = Entities.Abstractions.Helper.Logger.GetLogger<LiveActionReference<T>>();
        }

        public LiveActionReference(T value) : this()
        {
            action = value;
            actionId = (action == null) ? Guid.Empty : action.guid;
            if (action != null)
            {
                action.onGuidChange += Action_OnGuidUpdated;
            }
        }

        ~LiveActionReference()
        {
            if (action != null)
            {
                action.onGuidChange -= Action_OnGuidUpdated;
            }
        }

        /// <summary>
        /// Raises onValueChange on every call, even when the same action is passed again; a null
        /// action leaves actionId as Guid.Empty.
        /// </summary>
        public void SetAction(T action)
        {
            var oldAction = this.action;
            if (this.action != null)
            {
                this.action.onGuidChange -= Action_OnGuidUpdated;
            }

            this.action = action;

            if (this.action != null)
            {
                this.action.onGuidChange += Action_OnGuidUpdated;
            }

            actionId = action == null ? Guid.Empty : action.guid;
            onValueChange?.Invoke(this, new EventArgsMultiple<T>(oldAction, this.action));
        }

        private void Action_OnGuidUpdated(object sender, Guid guid)
        {
            actionId = guid;
        }

        public virtual void Deserialize(IWorld.WorldBase world)
        {
            // An empty id clears the action by direct assignment, so onValueChange is not raised
            // here.
            if (actionId != default)
            {
                // GetLiveActionByID returns a BaseAction, so a found action that is not a T makes
                // the cast below throw InvalidCastException.
                BaseAction foundAction = world.GetLiveActionByID(actionId);

                if (foundAction == null)
                {
                    _logger.Warning($"ActionReference failed to find Action with id : {actionId}, baseAction={foundAction}");
                    // SetAction(default) would set Guid.Empty, so the unresolved id is saved and
                    // restored; the reference then holds no action but still carries the id.
                    var tempActionId = actionId;
                    SetAction(default);
                    actionId = tempActionId;
                }
                else
                    SetAction((T)foundAction);
            }
            else
                action = default;
        }

        public Type GetBaseActionType() => typeof(T);
        public BaseAction GetBaseAction() => action;

        public void SetBaseAction(BaseAction action)
        {
            // Accepts null or a T and throws ArgumentException for anything else, so callers
            // working with BaseAction cannot store an action of the wrong type.
            if (action == null || action is T)
            {
                SetAction(action as T);
            }
            else
            {
                throw new ArgumentException($"Given action is not of correct type. T={typeof(T)}, actionType={action?.GetType()}");
            }
        }

        /// <summary>
        /// Changes only the id and leaves the held action and its guid subscription alone;
        /// Deserialize resolves the new id the next time it runs.
        /// </summary>
        public void SetActionID(Guid id)
        {
            actionId = id;
        }

        public Guid GetActionID() => actionId;

        public override string ToString()
        {
            return "ActionRef:" + (action?.name ?? "Not-set");
        }
    }
}
