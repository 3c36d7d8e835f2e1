namespace IXVEVO.Omen.Features.Services.Notifications.Background.PublisherCache
{
    using System.IO;
    using IXVEVO.Omen.Core.Utilities;
    using Newtonsoft.Json;

    public class NotificationSharedModel
    {
        public int NotificationCount { get; set; }
    }

    /// <summary>
    /// Keeps the latest model in the data folder, where the foreground reads it.
    /// </summary>
    public static class NotificationSharedService
    {
        public static string PublisherCachePath => Path.Combine(SettingsFile.DataFolder, "publisher-cache.json");

        public static void UpdateNotificationPublisherCache(NotificationSharedModel model)
        {
            File.WriteAllText(PublisherCachePath, JsonConvert.SerializeObject(model));
        }
    }
}
