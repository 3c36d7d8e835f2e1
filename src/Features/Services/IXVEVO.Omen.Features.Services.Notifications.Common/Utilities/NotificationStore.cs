/*
 * Flags and a timestamp kept in the settings file, each property reading and writing its own key;
 * keys never set read back as false or 0, and the last getter hands back the stored config object
 * itself.
 */
namespace IXVEVO.Omen.Features.Services.Notifications.Common.Utilities
{
    using IXVEVO.Omen.Core.Common.Utilities;
    using IXVEVO.Omen.Core.Utilities;
    using Newtonsoft.Json.Linq;

    public static class NotificationStore
    {
        /// <summary>
        /// The key is the property's own name through nameof, so renaming a property leaves its
        /// stored value behind and the property reads as its default again.
        /// </summary>
        public static bool NotificationMSCustomEventsEnabled
        {
            get => SettingsFile.Get(nameof(NotificationMSCustomEventsEnabled), false);
            set => SettingsFile.Set(nameof(NotificationMSCustomEventsEnabled), value);
        }

        public static bool NotificationBlockInFullscreenModeEnabled
        {
            get => SettingsFile.Get(nameof(NotificationBlockInFullscreenModeEnabled), false);
            set => SettingsFile.Set(nameof(NotificationBlockInFullscreenModeEnabled), value);
        }

        public static long WelcomeShownTimestamp
        {
            get => SettingsFile.Get(nameof(WelcomeShownTimestamp), 0L);
            set => SettingsFile.Set(nameof(WelcomeShownTimestamp), value);
        }

        /// <summary>
        /// The config the background service loaded last, or null.
        /// </summary>
        public static JObject GetConfigEventFromRegistry => SettingsFile.Get<JObject>(Constants.CONFIG_EVENT_KEY, null);
    }
}
