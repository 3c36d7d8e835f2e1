/*
 * Implements notification storage over one read-write connection to the notifications database,
 * opened when the helper is created. Most queries load the unexpired rows and then filter by State
 * bits in memory. Expiry compares ExpiryTimeStamp with the current Unix seconds, so a row stays
 * live through its expiry second. Writes replace whole rows by ID.
 */
namespace IXVEVO.Omen.Features.Services.Notifications.Common.Utilities
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using IXVEVO.Omen.Core.Utilities;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Enums;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Models;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Repository;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Repository.Interfaces;

    public class NotificationRepositoryHelper : INotificationRepositoryHelper
    {
        /// <summary>
        /// Opening read-write also creates any missing tables.
        /// </summary>
        private readonly NotificationsRepository _repository = new NotificationsRepository(false);

        public Notification GetById(string remoteId)
        {
            return this.GetNotificationById(remoteId);
        }

        public Notification GetNotificationById(string remoteId)
        {
            return this._repository.Find<Notification>(remoteId);
        }

        public void InsertOrUpdate(Notification notification)
        {
            this._repository.InsertOrReplace(notification);
        }

        public bool InsertOrUpdate(List<Notification> notifications)
        {
            try
            {
                // All rows go in one transaction: if any insert throws, none are kept and false is
                // returned.
                this._repository.RunInTransaction(() => notifications.ForEach(this.InsertOrUpdate));
                return true;
            }
            catch (Exception ex)
            {
                OMENEventSource.Log.Error("InsertOrUpdate: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The notifications whose state holds all the flags; Created (no flag) gives those with nothing done yet.
        /// </summary>
        public List<Notification> GetNotificationsByStateFlags(NotificationSF flags)
        {
            // Loads the whole table, expired rows included, and filters in memory. Created (0)
            // requires State to be exactly 0, since a mask of 0 would match every row; e.g. flags
            // Dismiss (12) match State 13 but not State 4.
            return this._repository.Table<Notification>().ToList()
                .Where(notification => flags == NotificationSF.Created ? notification.State == (int)flags : (notification.State & (int)flags) == (int)flags)
                .ToList();
        }

        /// <summary>
        /// Unexpired, not shown, neither dismissed nor blocked; scheduled ones included.
        /// </summary>
        public List<Notification> GetNotificationsFromRepo()
        {
            // Drops any row with Shown (1) or AnalyticsRequired (4) set, and Dismiss and
            // BlockedSFMask both include the latter; e.g. State 2 (Scheduled) passes, State 12
            // does not.
            return this.GetUnexpired().Where(notification => (notification.State & (int)(NotificationSF.Shown | NotificationSF.AnalyticsRequired)) == 0).ToList();
        }

        public List<Notification> GetReshowToastNotifications()
        {
            // Any unexpired row with Shown set, whatever other flags it has, such as Dismiss.
            return this.GetUnexpired().Where(notification => (notification.State & (int)NotificationSF.Shown) == (int)NotificationSF.Shown).ToList();
        }

        public void DeleteExpiredToastNotifications()
        {
            // Strictly before now, so a row expiring this second is neither deleted nor left out
            // by GetUnexpired.
            this._repository.Execute("DELETE FROM Notification WHERE ExpiryTimeStamp < ?", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        }

        public Notification GetLatestNotificationBySubCategory(string subCategory, string category)
        {
            // Among unexpired matches the highest CreatedAt wins; null when nothing matches.
            return this.GetUnexpired()
                .Where(notification => notification.SubCategory == subCategory && notification.Category == category)
                .OrderByDescending(notification => notification.CreatedAt)
                .FirstOrDefault();
        }

        public NotificationTemplate GetNotificationTemplateFromRepo(string category, string subCategory)
        {
            // First matching template, or null; when several rows match, the database decides
            // which comes first.
            return this._repository.Table<NotificationTemplate>().FirstOrDefault(template => template.Category == category && template.SubCategory == subCategory);
        }

        private List<Notification> GetUnexpired()
        {
            // Taken once, so every row is compared with the same instant.
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // sqlite-net turns this filter into SQL, so expired rows are never loaded.
            return this._repository.Table<Notification>().Where(notification => notification.ExpiryTimeStamp >= now).ToList();
        }
    }
}
