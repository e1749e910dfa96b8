/*
 * Queues callbacks that each run once, on the next Fire, with that call's time. A HashSet holds
 * them, so a delegate equal to one already pending is queued only once.
 */
using System;
using System.Collections.Generic;
using EntityTypes;

namespace Entities.Persistence.IWorld;

public class EventFire
{
    private readonly object threadLock = new();

    private HashSet<Action<TimeLong>> queueWithEventsToFire = new();

    public void Register(Action<TimeLong> action)
    {
        lock(threadLock)
        {
            queueWithEventsToFire.Add(action);
        }
    }

    public void Fire(TimeLong currentTime)
    {
        HashSet<Action<TimeLong>> queueToFire;

        lock(threadLock)
        {
            queueToFire = queueWithEventsToFire;
            // The actions then run outside the lock. Any Register they make goes into the next
            // batch, not into the set being iterated.
            queueWithEventsToFire = new HashSet<Action<TimeLong>>();
        }

        foreach(Action<TimeLong> action in queueToFire)
            action.Invoke(currentTime);
    }

    public void Clear()
    {
        lock(threadLock)
        {
            queueWithEventsToFire.Clear();
        }
    }
}
