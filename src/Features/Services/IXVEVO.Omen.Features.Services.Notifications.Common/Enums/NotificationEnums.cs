namespace IXVEVO.Omen.Features.Services.Notifications.Common.Enums
{
    using System;

    /// <summary>
    /// The state flags of a notification. A dismissed or blocked one carries AnalyticsRequired: it gets analytics and is not reshown.
    /// </summary>
    [Flags]
    public enum NotificationSF
    {
        NotShown = 0,
        Created = 0,
        Shown = 1,
        Scheduled = 2,
        AnalyticsRequired = 4,
        AnalyticsRequiredMask = AnalyticsRequired,
        Dismiss = 8 | AnalyticsRequired,
        BlockedSFMask = 16 | AnalyticsRequired,
        Analyticssubmitted = 32,
    }

    public enum FocusAssistResult
    {
        Off,
        PriorityOnly,
        AlarmsOnly,
    }

    public enum ToastTag
    {
        LogoImageOnly,
        AvatarOnTop,
    }
}
