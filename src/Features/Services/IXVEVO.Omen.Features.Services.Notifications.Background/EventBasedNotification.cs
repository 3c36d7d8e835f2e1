/*
 * Decides whether a notification may be shown. One at the highest priority is allowed at once, and
 * any other is allowed only if the duration check in NotificationsBgUtility passes. The repository
 * property and the duration check are internal virtual, so a subclass can replace them.
 */
namespace IXVEVO.Omen.Features.Services.Notifications.Background
{
    using IXVEVO.Omen.Core.Common.Extensions;
    using IXVEVO.Omen.Features.Services.Notifications.Common;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Interface;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Models;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Repository;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Utilities;

    public class EventBasedNotification : IExtendedNotifications
    {
        private NotificationsRepository _notificationsRepository;

        /// <summary>
        /// Created on first read with false passed to its constructor, then reused by this
        /// instance.
        /// </summary>
        internal virtual NotificationsRepository NotificationsRepository
        {
            get
            {
                if (_notificationsRepository == null)
                {
                    _notificationsRepository = new NotificationsRepository(false);
                }

                return _notificationsRepository;
            }
        }

        public bool CheckNotificationEligibilityToShow(Notification notificationObj)
        {
            this.LogInfo("CheckNotificationEligibilityToShow - from OmenCommonNotification.");

            // A match skips the duration check entirely; a null notificationObj throws here.
            if (notificationObj.Priority == NotificationConstants.HIGHEST_PRIORITY_NOTIFICATION)
            {
                this.LogInfo("CheckNotificationEligibilityToShow - It's high priority notification.");
                return true;
            }

            return this.CheckEligibilityAsPerDuration();
        }

        internal virtual bool CheckEligibilityAsPerDuration()
        {
            NotificationsBgUtility notificationBg = new NotificationsBgUtility();
            // A new utility is built on every call, so this class keeps no state between checks.
            return notificationBg.CheckEligibilityAsPerDuration();
        }
    }
}
