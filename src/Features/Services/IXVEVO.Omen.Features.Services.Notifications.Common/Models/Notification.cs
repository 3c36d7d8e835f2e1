/*
 * Defines the table row in which a notification is stored, one per ID; the repository helper
 * filters these rows by State bits and compares ExpiryTimeStamp with the current Unix time.
 */
namespace IXVEVO.Omen.Features.Services.Notifications.Common.Models
{
    using SQLite;

    /// <summary>
    /// A notification as the feature stores it; State holds NotificationSF flags.
    /// </summary>
    public class Notification
    {
        /// <summary>
        /// InsertOrReplace matches on this key, so saving a notification whose ID is already stored
        /// overwrites that row.
        /// </summary>
        [PrimaryKey]
        public string ID { get; set; }

        public string ToastTag { get; set; }

        /// <summary>
        /// Test it bit by bit: e.g. Dismiss is 12 because it includes AnalyticsRequired (4), and
        /// Shown plus Analyticssubmitted is 33.
        /// </summary>
        public int State { get; set; }

        public string Content { get; set; }

        public long ContentRefreshTimeStamp { get; set; }

        /// <summary>Unix seconds.</summary>
        public long ExpiryTimeStamp { get; set; }

        /// <summary>Ticks (UTC) of the last toast.</summary>
        public long ToastTimeStamp { get; set; }

        public string FriendlyId { get; set; }

        /// <summary>"HH:MM:SS" later today.</summary>
        public string ScheduleAt { get; set; }

        public string NotificationSubType { get; set; }

        public int ShowAfterDays { get; set; }

        /// <summary>How often the toast may be shown; -1 without limit.</summary>
        public int RepeatCount { get; set; }

        public int ReshowCount { get; set; }

        public long ReShowTimeDuration { get; set; }

        public bool ForceReshow { get; set; }

        /// <summary>
        /// Higher values come first when the priority engine orders notifications.
        /// </summary>
        public int Priority { get; set; }

        public int MainCategory { get; set; }

        public string Category { get; set; }

        public string SubCategory { get; set; }

        public string NotificationType { get; set; }

        public string Title { get; set; }

        public string Message { get; set; }

        public string Url { get; set; }

        public string PromotedPage { get; set; }

        public string PromotedPageSecondLevel { get; set; }

        public long ActiveFromTimestamp { get; set; }

        /// <summary>
        /// GetLatestNotificationBySubCategory picks the row with the largest value.
        /// </summary>
        public long CreatedAt { get; set; }

        public string Level { get; set; }

        public bool ClientVisibility { get; set; }

        public bool UseMessageTemplate { get; set; }

        public string RequesterAvatarName { get; set; }

        /// <summary>
        /// A non-empty value marks the notification as a user notification for the priority engine.
        /// </summary>
        public string RequesterClientId { get; set; }

        public string OriginatedBy { get; set; }

        public string UserId { get; set; }
    }
}
