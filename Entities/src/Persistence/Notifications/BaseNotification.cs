/*
 * Immutable notification record whose identity is a Guid created at construction. Equality,
 * hashing and ordering all use only that Guid, so two notifications with the same text stay
 * distinct.
 */
using System;

namespace Entities.Persistence.Notifications;

public class BaseNotification(
    string message,
    NotificationType type = NotificationType.Info,
    string? actionText = null,
    Action action = null,
    bool isPersistent = false,
    bool canBeRemoved = true)
    : INotification
{
    #region Properties

    /// <summary>
    /// A fresh Guid is made per instance, so CompareTo orders by Guid value, not by creation time
    /// or message.
    /// </summary>
    public Guid Guid { get; } = Guid.NewGuid();
    public string Message { get; } = message;
    public NotificationType Type { get; } = type;
    public string? ActionText { get; } = actionText;
    public Action Action { get; } = action;
    public bool IsPersistent { get; } = isPersistent;
    /// <summary>
    /// Holds the canBeRemoved constructor argument.
    /// </summary>
    public bool UserRemoveable { get; } = canBeRemoved;

    #endregion

    #region Public Methods

    public bool Equals(INotification other) => Guid.Equals(other.Guid);

    public override bool Equals(object? obj)
    {
        if (obj is not INotification other)
            return false;

        return Equals(other);
    }

    public int CompareTo(INotification other) => Guid.CompareTo(other.Guid);

    public override string ToString() => $"[{Type}] {Message}";

    public override int GetHashCode() => Guid.GetHashCode();

    #endregion
}
