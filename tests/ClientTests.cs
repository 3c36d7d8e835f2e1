/*
 * Exercises NotificationUtilitiesWrapper and the settings helpers against the local notification
 * server and the environment-driven state. The tests cover downloads and their status codes, the
 * per-channel settings sync with its sign-in requirement, and the callbacks of a shown toast. Each
 * test starts from TestEnvironment.Reset in the constructor, which xUnit runs before every test
 * because it creates a new class instance per test.
 */
namespace IXVEVO.Omen.Tests
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using global::Windows.UI.Notifications;
    using IXVEVO.Omen.Core.Utilities;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Enums;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Utilities;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Utility;
    using Microsoft.Toolkit.Uwp.Notifications;
    using Xunit;

    public class ClientTests
    {
        private readonly NotificationUtilitiesWrapper _notificationUtilities = new NotificationUtilitiesWrapper();

        public ClientTests()
        {
            TestEnvironment.Reset();
        }

        [Fact]
        public async Task DownloadGivesThisProductsNotificationsWithTheStatus()
        {
            // Product 8BAB gets exactly these three ids in this order; the later request with 8A4D
            // shows that the productNumber value changes which items come back.
            var (notifications, statusCode) = await this._notificationUtilities.DownloadToastNotificationAsync("8BAB", "Desktop", true);
            Assert.Equal(200, statusCode);
            Assert.Equal(new[] { "3f6c2a90-welcome", "8d1e4b77-tips", "b52a9c10-promotion" }, notifications.Select(n => n.Id));
            Assert.Equal(2, notifications[1].ToastButtons.Length);

            (notifications, _) = await this._notificationUtilities.DownloadToastNotificationAsync("8A4D", "Desktop", true);
            Assert.Contains("e0c47d25-other-product", notifications.Select(n => n.Id));
            Assert.DoesNotContain("b52a9c10-promotion", notifications.Select(n => n.Id));
        }

        [Fact]
        public async Task FailedRequestComesBackAsItsStatus()
        {
            var address = SettingsFile.Get<string>("NotificationServerUrl", null);
            // An empty temp folder gives a server that answers 404 to every path, which reaches
            // the caller as a null list with status 404.
            using (var emptyServer = TestEnvironment.StartServer(Directory.CreateTempSubdirectory().FullName))
            {
                SettingsFile.Set("NotificationServerUrl", emptyServer.Address);
                var (notifications, statusCode) = await this._notificationUtilities.DownloadToastNotificationAsync("8BAB", "Desktop", true);
                Assert.Null(notifications);
                Assert.Equal(404, statusCode);
            }

            (_, var unreachableStatusCode) = await this._notificationUtilities.DownloadToastNotificationAsync("8BAB", "Desktop", true);
            // The address still points at the disposed server, so the request above cannot connect
            // and NotificationServerClient reports 503; the setting is restored before the
            // assertion, so it is back even when the assertion throws.
            SettingsFile.Set("NotificationServerUrl", address);
            Assert.Equal(503, unreachableStatusCode);
        }

        [Fact]
        public async Task SettingsAreOnUnlessSyncedOffAndInAppSyncNeedsSignIn()
        {
            var settings = new NotificationSettingsUtility();
            // Before the sync nothing is stored, so every category and channel counts as on.
            Assert.True(settings.IsNotificationSettingsEnabled("PROMOTION", "toast"));
            await new NotificationSettingsBgHelper().SyncNotificationSettings();
            // After the sync, PROMOTION's toast channel reads off, while its inApp channel and
            // TIPS's toast channel still read on.
            Assert.False(settings.IsNotificationSettingsEnabled("PROMOTION", "toast"));
            Assert.True(settings.IsNotificationSettingsEnabled("PROMOTION", "inApp"));
            Assert.True(settings.IsNotificationSettingsEnabled("TIPS", "toast"));

            // Clearing OMEN_SIGNED_IN_USER signs the user out, because LoginUtilities reads it on
            // each access; the check is then expected to return false and to store no
            // friend-request notification.
            System.Environment.SetEnvironmentVariable("OMEN_SIGNED_IN_USER", null);
            Assert.False(await new NotificationsBgUtility().CheckNotificationsAsyncV1());
            Assert.Null(TestEnvironment.Find("71aa0e3c-friend-request"));
        }

        [Fact]
        public void ShownToastPassesTheUsersActionsToTheCallbacks()
        {
            var calls = new List<string>();
            // The three handlers record what reaches them, taking RemoteId from the sender, so the
            // final list proves that each callback got the toast that was shown.
            this._notificationUtilities.SendToast(
                "Title", "Message", "logo.png", ToastTag.AvatarOnTop, new[] { new ToastButton("Dismiss", "action=Toast_DoNothingDismiss") },
                (toast, args) => calls.Add("activated " + toast.RemoteId + " " + ((ToastActivatedEventArgs)args).Arguments),
                (toast, args) => calls.Add("dismissed " + toast.RemoteId + " " + args.Reason),
                (toast, args) => calls.Add("failed " + toast.RemoteId),
                null, "toast-tag", "remote-id", "action=appLaunch", ToastScenario.Default);

            // Shown is looked up by the tag passed to SendToast.
            var shown = ToastNotificationManager.Shown["toast-tag"];
            Assert.Contains("<text>Title</text><text>Message</text>", shown.Content);
            // AvatarOnTop makes SendToast request the circle crop for the logo.
            Assert.Contains("hint-crop=\"circle\"", shown.Content);
            // The three raises simulate the user's click, a dismissal and a failed show, in the
            // order the expected list records them.
            shown.RaiseActivated("action=Toast_DoNothingDismiss");
            shown.RaiseDismissed(ToastDismissalReason.UserCanceled);
            shown.RaiseFailed();

            Assert.Equal(new[] { "activated remote-id action=Toast_DoNothingDismiss", "dismissed remote-id UserCanceled", "failed remote-id" }, calls);
        }
    }
}
