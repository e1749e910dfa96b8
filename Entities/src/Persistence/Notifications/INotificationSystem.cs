using System;

namespace Entities.Persistence.Notifications;

/// <summary>
/// Receives the notifications raised anywhere in the application (see
/// <see cref="NotificationSystem"/>).
/// </summary>
public interface INotificationSystem
{
    INotification Log(
        string message,
        NotificationType type = NotificationType.Info,
        string? actionText = null,
        Action action = null,
        bool isPersistent = false,
        bool canBeRemoved = true);

    void Log(INotification notification);

    void RemoveNotification(INotification notification);
}
