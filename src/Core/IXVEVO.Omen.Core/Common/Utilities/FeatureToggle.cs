/*
 * Reads two notification switches from the settings file on every call; each is on unless a stored
 * value turns it off.
 */
namespace IXVEVO.Omen.Core.Common.Utilities
{
    using IXVEVO.Omen.Core.Utilities;

    public class FeatureToggle
    {
        public static FeatureToggle Instance { get; } = new FeatureToggle();

        public bool ShouldEnableUserNotification()
        {
            return SettingsFile.Get("UserNotificationEnabled", true);
        }

        public bool ShouldEnableInAppNotification()
        {
            return SettingsFile.Get("InAppNotificationEnabled", true);
        }
    }
}
