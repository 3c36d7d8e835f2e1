/*
 * Opens the SQLite notifications database in the data folder with access serialized across
 * threads, creating the file and tables only when it is opened for writing.
 */
namespace IXVEVO.Omen.Features.Services.Notifications.Common.Repository
{
    using System;
    using System.IO;
    using IXVEVO.Omen.Core.Utilities;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Models;
    using SQLite;

    /// <summary>
    /// The notifications database in the data folder.
    /// </summary>
    public class NotificationsRepository : SQLiteConnection
    {
        public NotificationsRepository(bool readOnly)
            : base(Path.Combine(SettingsFile.DataFolder, "notifications.db"), (readOnly ? SQLiteOpenFlags.ReadOnly : SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create) | SQLiteOpenFlags.FullMutex)
        {
            // Waits up to five seconds on a locked database before a call fails with a busy error.
            this.BusyTimeout = TimeSpan.FromSeconds(5);
            // A read-only open skips table creation, so it needs the file and tables to exist
            // already.
            if (!readOnly)
            {
                this.CreateTable<Notification>();
                this.CreateTable<NotificationTemplate>();
                this.CreateTable<ToastNotificationAnalytics>();
            }
        }
    }

    /// <summary>
    /// Same database and tables as its base; only the type differs.
    /// </summary>
    public class ToastNotificationAnalyticsRepository : NotificationsRepository
    {
        public ToastNotificationAnalyticsRepository(bool readOnly)
            : base(readOnly)
        {
        }
    }
}
