namespace IXVEVO.Omen.Features.Services.Notifications.Common.Utilities
{
    public static class NotificationConstants
    {
        public const int ZERO = 0;

        public const double POLL_FREQUENCY_DEFAULT_SEC = 4 * 60 * 60;
        public const double POLL_FREQUENCY_FOCUS_ASSIST_SEC = 5 * 60;

        /// <summary>No poll this long after the first Windows logon.</summary>
        public const double SILENT_DURATION_SEC = 10 * 60;

        /// <summary>Added to a schedule timer so that it fires after the scheduled second.</summary>
        public const double DELAY_SEC = 2;

        public const long DEFAULT_RESHOW_DURATION_SEC = 24 * 60 * 60;
        public const long DEFAULT_SEVEN_DAY_RESHOW_DURATION_SEC = 7 * 24 * 60 * 60;
        public const long TWENTY_FOUR_HOURS_SEC = 24 * 60 * 60;

        /// <summary>A toast of normal priority waits this long after the last toast shown.</summary>
        public const double TOAST_GAP_DURATION_SEC = 60 * 60;

        public const double DEFAULT_CONTENT_REFRESH_DURATION_SEC = 24 * 60 * 60;

        public const int HIGHEST_PRIORITY_NOTIFICATION = 3;

        public const int MAX_HOURS = 24;
        public const int MAX_MIN_SEC = 60;

        public const string NOTIFICATION_MUTEX_GUID = "OMEN-Notifications-5B0E3A52-8C41-4F7B-9E0D-2C6A1D7F3B94";

        public const string OMEN_TOAST_NOTIFICATION = "OmenToastNotification";
        public const string POLL_FREQUENCY_SEC = "PollFrequencySec";
        public const string BLOCK_IN_FULLSCREEN_MODE = "BlockInFullscreenMode";
        public const string MICROSOFT_CUSTOM_EVENT_ENABLED = "MicrosoftCustomEventEnabled";
        public const string CONTENT_REFRESH_DURATION_SEC = "ContentRefreshDurationSec";
        public const string AUDIO_FILE = "AudioFile";

        public const string TOAST = "Toast";
        public const string TOAST_AND_IN_APP = "ToastAndInApp";
        public const string IN_APP = "InApp";
    }
}
