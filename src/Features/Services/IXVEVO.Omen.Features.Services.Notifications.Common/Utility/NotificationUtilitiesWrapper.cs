/*
 * Puts the notification feature's contact with the server, the local template store, Windows
 * toasts and machine state behind one interface. Downloads go through NotificationServerClient, so
 * a failed request comes back as a null list together with its status code. Templates replace the
 * stored set in one transaction. GetNotificationObject maps a server notification onto the local
 * Notification model and stamps it with the time of conversion. SendToast builds the toast
 * content, attaches the caller's handlers and shows it. The remaining members read toast settings,
 * session lock, focus assist, sign-in state and stored settings.
 */
namespace IXVEVO.Omen.Features.Services.Notifications.Common.Utility
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Threading.Tasks;
    using global::Windows.Foundation;
    using global::Windows.UI.Notifications;
    using IXVEVO.Omen.Core.Common.Enums;
    using IXVEVO.Omen.Core.Utilities;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Enums;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Models;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Repository;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Utilities;
    using IXVEVO.Omen.Stubs;
    using Microsoft.Toolkit.Uwp.Notifications;
    using Newtonsoft.Json;

    public interface INotificationUtilitiesWrapper
    {
        string ProductNumber { get; }

        string DeviceType { get; }

        Task<(List<OmenNotification>, int)> DownloadToastNotificationAsync(string productNumber, string deviceType, bool toastOnly);

        void GetNotificationTemplateFromServer();

        Notification GetNotificationObject(OmenNotification omenNotification);

        void SendToast(string title, string message, string imagePath, ToastTag tag, ToastButton[] toastButtons, TypedEventHandler<ToastNotification, object> activated, TypedEventHandler<ToastNotification, ToastDismissedEventArgs> dismissed, TypedEventHandler<ToastNotification, ToastFailedEventArgs> failed, string heroImageUrl, string toastTag, string remoteId, string launchString, ToastScenario toastScenario);

        bool IsToastNotificationEnabled();

        NotificationSettingState DetectNotificationBlockedSetting();

        bool DetectIfWindowIsLocked();

        FocusAssistResult DetectFocusAssistState();

        bool IsUserLoggedIn();

        string GetAvatarPath(string avatarName);

        bool ShouldEnableWelcomeNotification();

        bool IsTwentyFourHoursPassed(long unixSeconds);
    }

    public class NotificationUtilitiesWrapper : INotificationUtilitiesWrapper
    {
        public string ProductNumber => OperatingSystemState.ProductNumber;

        public string DeviceType => OperatingSystemState.DeviceType;

        /// <returns>The server's notifications for this product and device type (null on failure) and the status code.</returns>
        public async Task<(List<OmenNotification>, int)> DownloadToastNotificationAsync(string productNumber, string deviceType, bool toastOnly)
        {
            // Both values are escaped with Uri.EscapeDataString, so "8BAB" and "Desktop" give
            // notifications?productNumber=8BAB&deviceType=Desktop; toastOnly appends the
            // ToastAndInApp notificationType filter, and false sends no type filter.
            var query = $"notifications?productNumber={Uri.EscapeDataString(productNumber)}&deviceType={Uri.EscapeDataString(deviceType)}"
                + (toastOnly ? "&notificationType=" + NotificationType.ToastAndInApp : string.Empty);
            var (body, statusCode) = await NotificationServerClient.GetAsync(query);
            // NotificationServerClient gives a null body for any unsuccessful status or an
            // unreachable server, and that becomes a null list; the status code passes through
            // unchanged, so callers tell 404 from 503 by it.
            return (body == null ? null : JsonConvert.DeserializeObject<List<OmenNotification>>(Encoding.UTF8.GetString(body)), statusCode);
        }

        /// <summary>
        /// Replaces the stored templates with the server's.
        /// </summary>
        public void GetNotificationTemplateFromServer()
        {
            // The request is awaited by blocking the calling thread, so this method returns only
            // after the download and the store have finished.
            var (body, _) = NotificationServerClient.GetAsync("templates").GetAwaiter().GetResult();
            // When the request fails, the stored templates stay as they were and are not cleared.
            if (body != null)
            {
                var templates = JsonConvert.DeserializeObject<List<NotificationTemplate>>(Encoding.UTF8.GetString(body));
                using (var repository = new NotificationsRepository(false))
                {
                    // The delete and the insert run in one SQLite transaction, so if the insert
                    // throws, the delete is rolled back and the old templates remain.
                    repository.RunInTransaction(() =>
                    {
                        repository.DeleteAll<NotificationTemplate>();
                        repository.InsertAll(templates);
                    });
                }
            }
        }

        public Notification GetNotificationObject(OmenNotification omenNotification)
        {
            // Copies the server fields one to one, with three exceptions: Url takes the app logo
            // image address, NotificationType becomes its ToString text, and CreatedAt is the time
            // of this conversion in Unix seconds rather than a server value.
            return new Notification
            {
                ID = omenNotification.Id,
                ToastTag = omenNotification.ToastTag,
                FriendlyId = omenNotification.FriendlyId,
                NotificationType = omenNotification.NotificationType.ToString(),
                Category = omenNotification.Category,
                SubCategory = omenNotification.SubCategory,
                NotificationSubType = omenNotification.NotificationSubType,
                Title = omenNotification.Title,
                Message = omenNotification.Message,
                Url = omenNotification.AppLogoImageUrl,
                PromotedPage = omenNotification.PromotedPage,
                PromotedPageSecondLevel = omenNotification.PromotedPageSecondLevel,
                ScheduleAt = omenNotification.ScheduleAt,
                ActiveFromTimestamp = omenNotification.ActiveFromTimestamp,
                ExpiryTimeStamp = omenNotification.ExpiryTimeStamp,
                ShowAfterDays = omenNotification.ShowAfterDays,
                RepeatCount = omenNotification.RepeatCount,
                ForceReshow = omenNotification.ForceReshow,
                Priority = omenNotification.Priority,
                CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            };
        }

        public void SendToast(string title, string message, string imagePath, ToastTag tag, ToastButton[] toastButtons, TypedEventHandler<ToastNotification, object> activated, TypedEventHandler<ToastNotification, ToastDismissedEventArgs> dismissed, TypedEventHandler<ToastNotification, ToastFailedEventArgs> failed, string heroImageUrl, string toastTag, string remoteId, string launchString, ToastScenario toastScenario)
        {
            // The title is always the first text line; the message, when not empty, becomes the
            // second, and this is the order the test checks.
            var builder = new ToastContentBuilder().AddText(title).SetToastScenario(toastScenario);
            builder.Content.Launch = launchString;
            if (!string.IsNullOrEmpty(message))
            {
                builder.AddText(message);
            }

            if (!string.IsNullOrEmpty(imagePath))
            {
                // A relative path is accepted as well as an absolute one; AvatarOnTop crops the
                // logo to a circle, and every other tag keeps the default crop.
                builder.AddAppLogoOverride(new Uri(imagePath, UriKind.RelativeOrAbsolute), tag == ToastTag.AvatarOnTop ? ToastGenericAppLogoCrop.Circle : ToastGenericAppLogoCrop.Default);
            }

            if (!string.IsNullOrEmpty(heroImageUrl))
            {
                builder.AddHeroImage(new Uri(heroImageUrl, UriKind.RelativeOrAbsolute));
            }

            // toastButtons must not be null, since foreach over null throws; pass an empty array
            // for a toast without buttons.
            foreach (var toastButton in toastButtons)
            {
                builder.AddButton(toastButton);
            }

            // Tag and RemoteId travel with the toast and reach each handler through its sender
            // argument.
            var toast = new ToastNotification(builder.GetToastContent().GetContent()) { Tag = toastTag, RemoteId = remoteId };
            // The handlers are attached before Show, so an event raised as the toast appears still
            // reaches them.
            toast.Activated += activated;
            toast.Dismissed += dismissed;
            toast.Failed += failed;
            ToastNotificationManager.CreateToastNotifier().Show(toast);
        }

        public bool IsToastNotificationEnabled()
        {
            // Only the Enabled setting counts; any disabled reason gives false.
            return ToastNotificationManager.CreateToastNotifier().Setting == NotificationSetting.Enabled;
        }

        public NotificationSettingState DetectNotificationBlockedSetting()
        {
            // DisabledForApplication and DisabledForUser are the only values mapped to a blocked
            // state; any other setting value is reported as ENABLED, including ones for which
            // IsToastNotificationEnabled returns false.
            switch (ToastNotificationManager.CreateToastNotifier().Setting)
            {
                case NotificationSetting.DisabledForApplication:
                    return NotificationSettingState.BLOCKEDFORAPPS;

                case NotificationSetting.DisabledForUser:
                    return NotificationSettingState.BLOCKEDFORALL;

                default:
                    return NotificationSettingState.ENABLED;
            }
        }

        public bool DetectIfWindowIsLocked()
        {
            return OperatingSystemState.IsSessionLocked;
        }

        public FocusAssistResult DetectFocusAssistState()
        {
            // The state string must match a FocusAssistResult name exactly, such as Off,
            // PriorityOnly or AlarmsOnly; this Enum.Parse overload is case-sensitive and throws
            // ArgumentException for any other text.
            return Enum.Parse<FocusAssistResult>(OperatingSystemState.FocusAssist);
        }

        public bool IsUserLoggedIn()
        {
            return NotificationUtilities.IsUserLoggedIn();
        }

        public string GetAvatarPath(string avatarName)
        {
            // A null name is treated as empty, which makes the result the avatars folder itself
            // rather than a file in it.
            return Path.Combine(SettingsFile.DataFolder, "avatars", avatarName ?? string.Empty);
        }

        public bool ShouldEnableWelcomeNotification()
        {
            // Enabled unless the WelcomeNotificationEnabled setting is stored as false; a missing
            // setting gives true.
            return SettingsFile.Get("WelcomeNotificationEnabled", true);
        }

        public bool IsTwentyFourHoursPassed(long unixSeconds)
        {
            // The boundary counts as passed: with now at 1,086,400 and unixSeconds at 1,000,000,
            // the difference is 86,400 and the result is true; a timestamp in the future gives a
            // negative difference and false.
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds() - unixSeconds >= NotificationConstants.TWENTY_FOUR_HOURS_SEC;
        }
    }
}
