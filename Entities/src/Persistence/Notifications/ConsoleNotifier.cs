/*
 * Notification sink that keeps every logged item in an EventList and writes each one to the
 * console through a handler attached to the list's onItemAdded event. The constructor attaches the
 * handler and Dispose detaches it, so after Dispose, Log still stores items but they are no longer
 * printed.
 */
using System;
using Entities.Abstractions.Generics;

namespace Entities.Persistence.Notifications;

public class ConsoleNotifier : INotificationSystem, IDisposable
{
    #region Constructors

    public ConsoleNotifier()
    {
        Notifications.onItemAdded += Notifications_onItemAdded;
    }

    public void Dispose()
    {
        Notifications.onItemAdded -= Notifications_onItemAdded;
    }

    #endregion

    #region Properties

    public EventList<INotification> Notifications { get; } = new();

    #endregion

    #region Private Methods

    /// <summary>
    /// Output uses the notification's ToString, which for BaseNotification is "[Type] Message".
    /// </summary>
    private void Notifications_onItemAdded(object? sender, INotification e) => Console.WriteLine(e.ToString());

    #endregion

    #region Public Methods

    public INotification Log(
        string message,
        NotificationType type = NotificationType.Info,
        string? actionText = null,
        Action action = null,
        bool isPersistent = false,
        bool canBeRemoved = true)
    {
        // The instance is returned so the caller can later pass it to RemoveNotification.
        BaseNotification notification = new(message, type, actionText, action, isPersistent, canBeRemoved);
        Notifications.Add(notification);
        return notification;
    }

    /// <inheritdoc />
    public void Log(INotification notification)
    {
        Notifications.Add(notification);
    }

    public void RemoveNotification(INotification notification)
    {
        if (Notifications.Contains(notification))
            Notifications.Remove(notification);
    }

    #endregion
}
