/*
 * Keeps the notification config file and its audio file in the data folder: it downloads the
 * config, saves it, then fetches the audio file the config names. It also reads the content
 * refresh duration from that file and stores the wallpaper timestamp in the settings file.
 */
namespace IXVEVO.Omen.Features.Services.Notifications.Common.Utilities
{
    using System.IO;
    using System.Text;
    using System.Threading.Tasks;
    using IXVEVO.Omen.Core.Utilities;
    using Newtonsoft.Json.Linq;

    public static class NotificationConfigAccess
    {
        private static string ConfigPath => Path.Combine(SettingsFile.DataFolder, "notification-config.json");

        /// <summary>
        /// Unix seconds when the last gallery wallpaper notification was created.
        /// </summary>
        public static long NewlyAddedWallpaperTimestampKey
        {
            get => SettingsFile.Get(nameof(NewlyAddedWallpaperTimestampKey), 0L);
            set => SettingsFile.Set(nameof(NewlyAddedWallpaperTimestampKey), value);
        }

        public static double GetNotificationContentRefreshDuration()
        {
            // Read from disk on every call; with no file or no key the default applies, 86400
            // seconds (24 hours).
            var config = File.Exists(ConfigPath) ? JObject.Parse(File.ReadAllText(ConfigPath)) : new JObject();
            return (double?)config[NotificationConstants.CONTENT_REFRESH_DURATION_SEC] ?? NotificationConstants.DEFAULT_CONTENT_REFRESH_DURATION_SEC;
        }

        public static async Task DownloadNotificationConfigAndAudioFile()
        {
            // A null body means nothing is written, so the last saved config stays in place.
            var (config, _) = await NotificationServerClient.GetAsync("config");
            if (config == null)
            {
                return;
            }

            // Saved before the audio request, so a failed audio download still leaves the new
            // config on disk.
            File.WriteAllBytes(ConfigPath, config);
            var audioFile = (string)JObject.Parse(Encoding.UTF8.GetString(config))[NotificationConstants.AUDIO_FILE];
            var (audio, _) = await NotificationServerClient.GetAsync("audio/" + audioFile);
            if (audio != null)
            {
                // Only the file-name part of the configured path is kept, so the file lands
                // directly in the data folder.
                File.WriteAllBytes(Path.Combine(SettingsFile.DataFolder, Path.GetFileName(audioFile)), audio);
            }
        }
    }
}
