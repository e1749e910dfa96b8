using System;
using System.Collections;
using Entities.Abstractions.Events;

namespace Entities.Abstractions.Generics
{
    /// <summary>
    /// The untyped view of an <see cref="EventList{T}"/>: list access plus the positional change
    /// events.
    /// </summary>
    public interface IEventList : IList
    {
        event EventHandler<EventArgsObjectIndex<object>> onObjectAddedAt;
        event EventHandler<EventArgsObjectIndex<object>> onObjectRemovedAt;
        event EventHandler<EventArgsMovedObject<object>> onObjectMoved;

        void MoveObject(int from, int to);
    }
}
