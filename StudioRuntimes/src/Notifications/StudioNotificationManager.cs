/*
 * Keeps the application's notifications in one observable list. Creating, adding, and removing
 * notifications all go through that list, so anything listening to it sees every change.
 */
using System;
using Entities.Abstractions.Generics;
using Entities.Persistence.Notifications;
using JetBrains.Annotations;
using Serilog;

namespace StudioRuntimes.Notifications
{
	public class StudioNotificationManager : INotificationSystem
	{
		public EventList<INotification> Notifications { get; } = new EventList<INotification>();

		/// <summary>
		/// The created notification is returned so the caller can keep it and remove it later.
		/// </summary>
		[MustUseReturnValue]
		public INotification Log(string message, NotificationType type = NotificationType.Info, string actionText = null, Action action = null, bool isPersistent = false, bool canBeRemoved = true)
		{
			var notif = new BaseNotification(message, type, actionText, action, isPersistent, canBeRemoved);
			Notifications.Add(notif);
			return notif;
		}

		public void Log(INotification notification)
		{
			Notifications.Add(notification);
		}

		public void RemoveNotification(INotification notification)
		{
			// Removing a notification that is not in the list does nothing.
			if (Notifications.Contains(notification)) Notifications.Remove(notification);
		}
	}
}
