/*
 * Contract for subclasses that map a category string to its IExtendedNotifications handler.
 */
namespace IXVEVO.Omen.Features.Services.Notifications.Background
{
    using IXVEVO.Omen.Features.Services.Notifications.Common.Interface;

    public abstract class ExtendedNotificationsFactory
    {
        public abstract IExtendedNotifications GetExtendedNotificationObject(string notificationCategory);
    }
}
