/*
 * Decides from the local repositories and the notification server when the background side may
 * act. The toast-gap check compares the newest shown time in the toast analytics table with
 * DateTime.UtcNow ticks, so it treats ShownTimestamp as UTC ticks. The sync fetches the signed-in
 * user's notifications through NotificationServerClient and hands only IDs the repository lacks to
 * NotificationRepositoryHelper.
 */
namespace IXVEVO.Omen.Features.Services.Notifications.Common.Utilities
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Models;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Repository;
    using IXVEVO.Omen.Stubs;
    using IXVEVO.UnifiedLogin.Utilities;
    using Newtonsoft.Json;

    public interface INotificationsBgUtility
    {
        TimeSpan GetTimeSinceWindowsFirstLogin();

        DateTime ConvertSecondsToDateTime(long unixSeconds);

        bool CheckEligibilityAsPerDuration();

        Task<bool> CheckNotificationsAsyncV1();
    }

    public class NotificationsBgUtility : INotificationsBgUtility
    {
        public TimeSpan GetTimeSinceWindowsFirstLogin()
        {
            // DateTime subtraction ignores Kind, so the span is right only when FirstLogonTime
            // holds a UTC time.
            return DateTime.UtcNow - OperatingSystemState.FirstLogonTime;
        }

        public DateTime ConvertSecondsToDateTime(long unixSeconds)
        {
            // For example 86400 gives one day after the Unix epoch; values outside the range
            // DateTimeOffset supports throw ArgumentOutOfRangeException.
            return DateTimeOffset.FromUnixTimeSeconds(unixSeconds).UtcDateTime;
        }

        /// <summary>
        /// True when no toast has been shown within the toast gap.
        /// </summary>
        public bool CheckEligibilityAsPerDuration()
        {
            using (var repository = new ToastNotificationAnalyticsRepository(false))
            {
                // With no rows lastShown is 0, so the difference is all of UtcNow.Ticks and the
                // check passes.
                var lastShown = repository.Table<ToastNotificationAnalytics>().OrderByDescending(row => row.ShownTimestamp).FirstOrDefault()?.ShownTimestamp ?? 0;
                // With a gap of, say, 3600 seconds (36,000,000,000 ticks), a toast shown 30
                // minutes ago gives 18,000,000,000 and false; at exactly one hour >= makes it
                // true.
                return DateTime.UtcNow.Ticks - lastShown >= TimeSpan.FromSeconds(NotificationConstants.TOAST_GAP_DURATION_SEC).Ticks;
            }
        }

        /// <summary>
        /// Stores the signed-in user's in-app notifications from the server; those already stored keep their state.
        /// </summary>
        public async Task<bool> CheckNotificationsAsyncV1()
        {
            // Signed out and no body both give false, the same as a failed insert.
            if (!LoginUtilities.IsSignedIn)
            {
                return false;
            }

            var (body, _) = await NotificationServerClient.GetAsync($"users/{LoginUtilities.UserId}/notifications");
            if (body == null)
            {
                return false;
            }

            var repositoryHelper = new NotificationRepositoryHelper();
            // A notification is kept only if no stored row has its ID, so stored rows keep their
            // state and later server changes to them are not applied.
            var notifications = JsonConvert.DeserializeObject<List<Notification>>(Encoding.UTF8.GetString(body))
                .Where(notification => repositoryHelper.GetNotificationById(notification.ID) == null)
                .ToList();
            foreach (var notification in notifications)
            {
                // Serialized before the refresh stamp is set, so the stored JSON holds the values
                // the server sent.
                notification.Content = JsonConvert.SerializeObject(notification);
                notification.ContentRefreshTimeStamp = DateTime.UtcNow.Ticks;
            }

            return repositoryHelper.InsertOrUpdate(notifications);
        }
    }
}
