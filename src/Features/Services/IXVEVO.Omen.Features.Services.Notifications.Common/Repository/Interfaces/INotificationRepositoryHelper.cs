/*
 * Declares the notification storage operations: lookup, upsert, state and expiry queries and
 * template lookup, plus a separate wrapper that records toast analytics timestamps per
 * notification.
 */
namespace IXVEVO.Omen.Features.Services.Notifications.Common.Repository.Interfaces
{
    using System.Collections.Generic;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Enums;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Models;

    public interface INotificationRepositoryHelper
    {
        /// <summary>
        /// In NotificationRepositoryHelper this just calls GetNotificationById.
        /// </summary>
        Notification GetById(string remoteId);

        Notification GetNotificationById(string remoteId);

        void InsertOrUpdate(Notification notification);

        /// <summary>
        /// Returns false when the batch could not be saved.
        /// </summary>
        bool InsertOrUpdate(List<Notification> notifications);

        /// <summary>
        /// Notifications whose State holds every given flag.
        /// </summary>
        List<Notification> GetNotificationsByStateFlags(NotificationSF flags);

        List<Notification> GetNotificationsFromRepo();

        List<Notification> GetReshowToastNotifications();

        void DeleteExpiredToastNotifications();

        Notification GetLatestNotificationBySubCategory(string subCategory, string category);

        NotificationTemplate GetNotificationTemplateFromRepo(string category, string subCategory);
    }

    public interface IToastNotificationAnalyticsRepositoryWrapper
    {
        void UpdateToastShownAnalytics(string notificationId, long timestamp);

        void UpdateToastDismissAnalytics(string notificationId, long timestamp);

        void UpdateToastBlockForOGHAnalytics(string notificationId, long timestamp);

        void UpdateToastBlockForAllAnalytics(string notificationId, long timestamp);
    }
}
