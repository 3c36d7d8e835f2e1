namespace IXVEVO.Omen.Features.Services.Notifications.Background
{
    using IXVEVO.Omen.Features.Services.Notifications.Common.Interface;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Models;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Utilities;

    public class WelcomeNotification : IExtendedNotifications
    {
        /// <summary>
        /// The welcome toast is shown once: while none has been shown.
        /// </summary>
        public bool CheckNotificationEligibilityToShow(Notification notificationObj)
        {
            return NotificationStore.WelcomeShownTimestamp == 0;
        }
    }
}
