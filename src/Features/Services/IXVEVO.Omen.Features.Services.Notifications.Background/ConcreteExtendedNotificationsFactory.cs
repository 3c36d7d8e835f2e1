/*
 * Maps a notification category string to the object that decides whether such a notification may
 * be shown.
 */
namespace IXVEVO.Omen.Features.Services.Notifications.Background
{
    using IXVEVO.Omen.Features.Services.Notifications.Common.Interface;

    public class ConcreteExtendedNotificationsFactory : ExtendedNotificationsFactory
    {
        public override IExtendedNotifications GetExtendedNotificationObject(string notificationCategory)
        {
            // Case-sensitive match; null or any other category falls through to the event-based
            // default.
            if (notificationCategory == "WELCOME")
            {
                return new WelcomeNotification();
            }
            return new EventBasedNotification();
        }
    }
}
