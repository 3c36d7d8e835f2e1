namespace IXVEVO.Omen.Features.Services.Notifications.Common.Utilities
{
    using System.Text;
    using System.Threading.Tasks;
    using IXVEVO.Omen.Core.Utilities;
    using IXVEVO.UnifiedLogin.Utilities;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// The signed-in user's notification settings: per category, per channel ("toast", "inApp"), on or off.
    /// </summary>
    public class NotificationSettingsBgHelper
    {
        internal const string SettingsKey = "UserNotificationSettings";

        public async Task<bool> SyncNotificationSettings()
        {
            var (settings, _) = await NotificationServerClient.GetAsync($"users/{LoginUtilities.UserId}/settings");
            if (settings != null)
            {
                SettingsFile.Set(SettingsKey, JObject.Parse(Encoding.UTF8.GetString(settings)));
            }

            return settings != null;
        }
    }

    public class NotificationSettingsUtility
    {
        /// <summary>
        /// Off only when the synced settings switch the category's channel off.
        /// </summary>
        public bool IsNotificationSettingsEnabled(string category, string channel)
        {
            var settings = SettingsFile.Get<JObject>(NotificationSettingsBgHelper.SettingsKey, null);
            return (bool?)settings?[category ?? string.Empty]?[channel] ?? true;
        }
    }
}
