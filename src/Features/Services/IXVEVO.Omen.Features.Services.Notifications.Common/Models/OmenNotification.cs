/*
 * Models a notification as the server sends it, before it is stored; unlike Notification it
 * carries typed NotificationType flags, image URLs and toast buttons, and it has no state or
 * reshow counters.
 */
namespace IXVEVO.Omen.Features.Services.Notifications.Common.Models
{
    using IXVEVO.Omen.Core.Common.Enums;

    /// <summary>
    /// A notification as the notification server sends it.
    /// </summary>
    public class OmenNotification
    {
        public string Id { get; set; }

        public string ToastTag { get; set; }

        public string FriendlyId { get; set; }

        /// <summary>
        /// Flags, so one value can name several channels, such as ToastAndInApp.
        /// </summary>
        public NotificationType NotificationType { get; set; }

        public string Category { get; set; }

        public string SubCategory { get; set; }

        public string NotificationSubType { get; set; }

        public string Title { get; set; }

        public string Message { get; set; }

        public string AppLogoImageUrl { get; set; }

        public string HeroImageUrl { get; set; }

        public string PromotedPage { get; set; }

        public string PromotedPageSecondLevel { get; set; }

        public string ScheduleAt { get; set; }

        public long ActiveFromTimestamp { get; set; }

        public long ExpiryTimeStamp { get; set; }

        public int ShowAfterDays { get; set; }

        public int RepeatCount { get; set; }

        public long ReShowTimeDuration { get; set; }

        public bool ForceReshow { get; set; }

        public int Priority { get; set; }

        public OmenToastButton[] ToastButtons { get; set; }
    }

    /// <summary>
    /// One action button on a toast, with its text, action and icon.
    /// </summary>
    public class OmenToastButton
    {
        public string ToastButtonText { get; set; }

        public string ToastButtonAction { get; set; }

        public string ToastButtonIconUrl { get; set; }

        /// <summary>
        /// Position of this button among the notification's buttons.
        /// </summary>
        public int ToastButtonOrder { get; set; }
    }
}
