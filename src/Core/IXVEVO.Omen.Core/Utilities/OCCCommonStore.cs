/*
 * Backs the common-store properties with the JSON settings file, which is read or written on every
 * property access, and forwards custom events to the store logger.
 */
namespace IXVEVO.Omen.Core.Utilities
{
    using IXVEVO.Omen.Core.Common.Enums;
    using IXVEVO.Omen.Stubs;

    public class OCCCommonStore : IOCCCommonStore, IMicrosoftStoreCustomEvent
    {
        public long LastToastNotificationSeenTimestamp
        {
            get => SettingsFile.Get(nameof(this.LastToastNotificationSeenTimestamp), 0L);
            set => SettingsFile.Set(nameof(this.LastToastNotificationSeenTimestamp), value);
        }

        /// <summary>
        /// Defaults to prod when no value is stored.
        /// </summary>
        public ServerStack CurrentStack => SettingsFile.Get(nameof(this.CurrentStack), ServerStack.prod);

        public void LogCustomEvent(string eventName)
        {
            StoreCustomEventLogger.Log(eventName);
        }
    }
}
