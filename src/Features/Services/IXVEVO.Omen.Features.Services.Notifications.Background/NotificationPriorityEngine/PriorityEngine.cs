namespace IXVEVO.Omen.Features.Services.Notifications.Background.NotificationPriorityEngine
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using IXVEVO.Omen.Core.Common.Events;
    using IXVEVO.Omen.Core.Common.Events.Mediator;
    using IXVEVO.Omen.Core.Common.Extensions;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Models;

    /// <summary>
    /// A notification to toast: the notification, whether it is a user notification, and the app it opens.
    /// </summary>
    public class PriorityEngineEvent : PubSubEvent<Tuple<Notification, bool, string>>
    {
    }

    public class PriorityEngine
    {
        private readonly ExtendedNotificationsFactory _extendedNotificationsFactory = new ConcreteExtendedNotificationsFactory();

        /// <summary>
        /// Publishes, highest priority first, each notification that its category's rule lets be shown.
        /// </summary>
        public void SendPriorityNotification(List<Notification> notifications)
        {
            foreach (var notification in notifications.OrderByDescending(notification => notification.Priority))
            {
                if (this._extendedNotificationsFactory.GetExtendedNotificationObject(notification.Category).CheckNotificationEligibilityToShow(notification))
                {
                    var isUserNotification = !string.IsNullOrEmpty(notification.RequesterClientId);
                    EventAggregator.GetEvent<PriorityEngineEvent>().Publish(Tuple.Create(notification, isUserNotification, notification.RequesterClientId));
                }
                else
                {
                    this.LogInfo("SendPriorityNotification: not eligible now: " + notification.ID);
                }
            }
        }
    }
}
