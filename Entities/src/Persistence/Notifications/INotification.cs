using System;

namespace Entities.Persistence.Notifications;

/// <summary>
/// A message shown to the user, optionally with a button that runs <see cref="Action"/>.
/// Notifications are identified by <see cref="Guid"/>.
/// </summary>
public interface INotification : IEquatable<INotification>, IComparable<INotification>
{
    Guid Guid { get; }
    string Message { get; }
    NotificationType Type { get; }
    string? ActionText { get; }
    Action Action { get; }
    bool IsPersistent { get; }
    bool UserRemoveable { get; }
}
