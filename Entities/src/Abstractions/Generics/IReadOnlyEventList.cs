using System;
using System.Collections.Generic;

namespace Entities.Abstractions.Generics
{
    /// <summary>
    /// A read-only view of an <see cref="EventList{T}"/> that still tells when items come and go.
    /// </summary>
    public interface IReadOnlyEventList<T> : IReadOnlyList<T>
    {
        event EventHandler<T> onItemAdded;
        event EventHandler<T> onItemRemoved;
    }
}
