namespace Entities.Persistence.Notifications;

/// <summary>
/// How a notification is presented to the user.
/// </summary>
public enum NotificationType
{
    Info,
    Success,
    Warning,
    Error,
    Message
}
