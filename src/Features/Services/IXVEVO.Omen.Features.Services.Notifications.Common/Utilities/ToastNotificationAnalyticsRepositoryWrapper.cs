/*
 * Keeps one analytics row per notification ID. Each public method finds the row or makes a new
 * one, sets one timestamp and writes the whole row back, so timestamps already on the row survive.
 * The constructor's foreground flag is written only into rows this instance creates.
 */
namespace IXVEVO.Omen.Features.Services.Notifications.Common.Utilities
{
    using System;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Models;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Repository;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Repository.Interfaces;

    /// <summary>
    /// One row of toast analytics per notification: when it was shown, dismissed or blocked.
    /// </summary>
    public class ToastNotificationAnalyticsRepositoryWrapper : IToastNotificationAnalyticsRepositoryWrapper
    {
        /// <summary>
        /// Also the lock object, so updates through one wrapper never interleave their find and
        /// write; separate wrappers have separate repositories and locks.
        /// </summary>
        private readonly ToastNotificationAnalyticsRepository _repository = new ToastNotificationAnalyticsRepository(false);
        private readonly bool _isForegroundNotification;

        public ToastNotificationAnalyticsRepositoryWrapper(bool isForegroundNotification)
        {
            this._isForegroundNotification = isForegroundNotification;
        }

        public void UpdateToastShownAnalytics(string notificationId, long timestamp)
        {
            this.Update(notificationId, row => row.ShownTimestamp = timestamp);
        }

        public void UpdateToastDismissAnalytics(string notificationId, long timestamp)
        {
            this.Update(notificationId, row => row.DismissTimestamp = timestamp);
        }

        public void UpdateToastBlockForOGHAnalytics(string notificationId, long timestamp)
        {
            this.Update(notificationId, row => row.BlockForOGHTimestamp = timestamp);
        }

        public void UpdateToastBlockForAllAnalytics(string notificationId, long timestamp)
        {
            this.Update(notificationId, row => row.BlockForAllTimestamp = timestamp);
        }

        private void Update(string notificationId, Action<ToastNotificationAnalytics> update)
        {
            lock (this._repository)
            {
                // The notification ID is the lookup key; a new row starts with every timestamp at
                // its default.
                var row = this._repository.Find<ToastNotificationAnalytics>(notificationId)
                    ?? new ToastNotificationAnalytics { NotificationId = notificationId, IsForegroundNotification = this._isForegroundNotification };
                update(row);
                // The full row is written, so a found row keeps its IsForegroundNotification even
                // when this wrapper's flag differs.
                this._repository.InsertOrReplace(row);
            }
        }
    }
}
