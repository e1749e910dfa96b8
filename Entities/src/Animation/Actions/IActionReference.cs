using System;

namespace Entities.Animation.Actions
{
    /// <summary>
    /// A serializable reference to an action, held by its id and resolved to the action.
    /// </summary>
    public interface IActionReference
    {
        Type GetBaseActionType();
        BaseAction GetBaseAction();
        void SetBaseAction(BaseAction action);
        Guid GetActionID();
        void SetActionID(Guid id);
    }
}
