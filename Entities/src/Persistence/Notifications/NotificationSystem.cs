using System;

namespace Entities.Persistence.Notifications;

public static class NotificationSystem
{
    #region Members

    /// <summary>
    /// Can be replaced at runtime and defaults to console output. Assigning null makes every call
    /// below throw NullReferenceException.
    /// </summary>
    public static INotificationSystem notifier { get; set; } = new ConsoleNotifier();

    #endregion

    #region Public Methods

    public static INotification
        Log(string message,
            NotificationType type = NotificationType.Info,
            string? buttonText = null,
            Action buttonAction = null,
            bool isPersistent = false,
            bool canBeRemoved = true,
            bool debugOnly = false) =>
        debugOnly && !IsDebugBuild ? null : notifier.Log(message, type, buttonText, buttonAction, isPersistent, canBeRemoved);

    /// <summary>
    /// Notifications logged with debugOnly are shown in debug builds only.
    /// </summary>
#if DEBUG
    private const bool IsDebugBuild = true;
#else
    private const bool IsDebugBuild = false;
#endif

    public static void Log(INotification notification) => notifier.Log(notification);

    public static void RemoveNotification(INotification notification)
    {
        notifier.RemoveNotification(notification);
    }

    #endregion
}
