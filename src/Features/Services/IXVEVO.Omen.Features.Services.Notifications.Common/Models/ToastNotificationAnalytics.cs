namespace IXVEVO.Omen.Features.Services.Notifications.Common.Models
{
    using SQLite;

    /// <summary>
    /// When a toast was shown, dismissed or blocked (UTC ticks, 0 when not).
    /// </summary>
    public class ToastNotificationAnalytics
    {
        [PrimaryKey]
        public string NotificationId { get; set; }

        public bool IsForegroundNotification { get; set; }

        public long ShownTimestamp { get; set; }

        public long DismissTimestamp { get; set; }

        public long BlockForOGHTimestamp { get; set; }

        public long BlockForAllTimestamp { get; set; }
    }
}
