/*
 * Turns notification moments (received, shown, dismissed or blocked, reshow blocked) into custom
 * event names suffixed with the notification's FriendlyId, and sends them through an
 * IMicrosoftStoreCustomEvent. All three public methods go through one private gate that checks the
 * enable switch first. Only SubmitAnalytics records the result, by setting a State flag on the
 * given object; it does not save the notification.
 */
namespace IXVEVO.Omen.Features.Services.Notifications.Common
{
    using IXVEVO.Omen.Core.Utilities;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Enums;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Models;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Utilities;

    public interface INotificationAnalyticsWrapper
    {
        void SubmitAnalytics(Notification notification, IMicrosoftStoreCustomEvent customEvent, bool reshowBlocked = false);

        void SubmitShownAnalytics(Notification notification, IMicrosoftStoreCustomEvent customEvent, bool isUserNotification);

        void SubmitReceiveAnalytics(Notification notification);
    }

    /// <summary>
    /// Store custom events for notifications, sent only while NotificationStore.NotificationMSCustomEventsEnabled.
    /// </summary>
    public class NotificationAnalyticsWrapper : INotificationAnalyticsWrapper
    {
        /// <summary>
        /// The event named from the notification's state (dismissed, else blocked); marks it Analyticssubmitted once sent.
        /// </summary>
        public void SubmitAnalytics(Notification notification, IMicrosoftStoreCustomEvent customEvent, bool reshowBlocked = false)
        {
            // Reshow-blocked takes precedence over state; otherwise every Dismiss bit must be set,
            // so a blocked state (16 with 4) falls through to BLOCKED. E.g. State 13 gives
            // OMEN_NOTIFICATION_DISMISSED_ followed by the FriendlyId.
            var eventName = reshowBlocked ? "OMEN_NOTIFICATION_RESHOW_BLOCKED"
                : (notification.State & (int)NotificationSF.Dismiss) == (int)NotificationSF.Dismiss ? "OMEN_NOTIFICATION_DISMISSED"
                : "OMEN_NOTIFICATION_BLOCKED";
            if (this.Submit(notification, customEvent, eventName))
            {
                notification.State |= (int)NotificationSF.Analyticssubmitted;
            }
        }

        public void SubmitShownAnalytics(Notification notification, IMicrosoftStoreCustomEvent customEvent, bool isUserNotification)
        {
            this.Submit(notification, customEvent, isUserNotification ? "OMEN_USER_NOTIFICATION_SHOWN" : "OMEN_NOTIFICATION_SHOWN");
        }

        public void SubmitReceiveAnalytics(Notification notification)
        {
            // Uses a new OCCCommonStore, so this event goes to the store logger instead of a sink
            // the caller passes in.
            this.Submit(notification, new OCCCommonStore(), "OMEN_NOTIFICATION_RECEIVED");
        }

        private bool Submit(Notification notification, IMicrosoftStoreCustomEvent customEvent, string eventName)
        {
            // While the switch is off nothing is sent and false is returned, so Analyticssubmitted
            // stays unset.
            if (!NotificationStore.NotificationMSCustomEventsEnabled)
            {
                return false;
            }

            customEvent.LogCustomEvent(eventName + "_" + notification.FriendlyId);
            return true;
        }
    }
}
