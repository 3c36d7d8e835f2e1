/*
 * A per-category rule deciding whether a notification may be shown now.
 */
namespace IXVEVO.Omen.Features.Services.Notifications.Common.Interface
{
    using IXVEVO.Omen.Features.Services.Notifications.Common.Models;

    public interface IExtendedNotifications
    {
        bool CheckNotificationEligibilityToShow(Notification notificationObj);
    }
}
