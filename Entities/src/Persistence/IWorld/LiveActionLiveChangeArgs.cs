/*
 * Event payload that pairs a live action with the boolean state it changed to, both set by the
 * constructor.
 */
using Entities.Animation.Actions.LiveActions;

namespace Entities.Persistence.IWorld;

public struct LiveActionLiveChangeArgs
{
    public BaseLiveAction LiveAction;
    public bool NewState;

    public LiveActionLiveChangeArgs(BaseLiveAction liveAction, bool newState)
    {
        LiveAction = liveAction;
        NewState = newState;
    }
}
