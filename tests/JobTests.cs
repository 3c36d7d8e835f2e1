/*
 * Drives the background notification service end to end through the shared Entry from
 * TestEnvironment: power and unlock events, messages on its named pipes, a raised config event and
 * direct calls on its helper. Each test stores records, triggers one job and then waits with
 * TestEnvironment.WaitFor, since pipe messages and polls are handled on other threads. Results are
 * read from the stub toast manager, the stub event logger, the analytics repository and the
 * foreground pipe queues in TestEnvironment.Received. Shown toasts are keyed by toast tag, which
 * Store sets to the id's first eight characters.
 */
namespace IXVEVO.Omen.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using global::Windows.UI.Notifications;
    using IXVEVO.Omen.Core.Common.Events;
    using IXVEVO.Omen.Core.Common.PipeUtility;
    using IXVEVO.Omen.Core.Utilities;
    using IXVEVO.Omen.Features.Services.Notifications.Background.PublisherCache;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Enums;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Models;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Repository;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Utilities;
    using IXVEVO.Omen.Stubs;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Xunit;

    /// <summary>
    /// Each job from where the background service, the foreground app or the user starts it.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// xUnit creates a new instance per test, so every test starts from emptied tables, cleared
        /// stubs and default environment variables.
        /// </summary>
        public JobTests()
        {
            TestEnvironment.Reset();
        }

        /// <summary>
        /// Opens its own analytics repository for one lookup and disposes it before the row is
        /// returned.
        /// </summary>
        private static ToastNotificationAnalytics AnalyticsRow(string id)
        {
            using (var repository = new ToastNotificationAnalyticsRepository(false))
            {
                return repository.Find<ToastNotificationAnalytics>(id);
            }
        }

        [Fact]
        public async Task InitialStartsEveryPart()
        {
            var helper = TestEnvironment.Helper;
            // Entry.Initial has already run inside TestEnvironment, so this checks what start-up
            // left behind: the poll timer, the stored template, the data files and the listening
            // pipes.
            Assert.True(helper._updateTimer.Enabled);
            Assert.NotNull(new NotificationRepositoryHelper().GetNotificationTemplateFromRepo("GALLERY", "GALLERY_NEW_IMAGE_COUNT"));
            Assert.True(File.Exists(Path.Combine(SettingsFile.DataFolder, "notification.wav")));
            Assert.True(File.Exists(Path.Combine(SettingsFile.DataFolder, "notification-config.json")));
            Assert.True(File.Exists(NotificationSharedService.PublisherCachePath));
            foreach (var pipe in new[] { "IXVEVO.Omen.Background.UpdatePublisherCache", "IXVEVO.Omen.Background.SubmitShownAnalytics", "IXVEVO.Omen.Features.Services.Notifications.Background" })
            {
                // A send returns true only when a server listens, so an id no record has is enough
                // to prove each pipe is up.
                Assert.True(await new SecurePipeClient(pipe).SendMsgAsync("not a known id"), pipe);
            }
        }

        [Fact]
        public async Task PowerEventPollsTheServerAndToastsWhatIsNew()
        {
            TestEnvironment.Entry.PowerEvent(null);

            // The poll does not run on this thread, hence the wait on the first toast.
            Assert.True(TestEnvironment.WaitFor(() => ToastNotificationManager.Shown.ContainsKey("3f6c2a90")));
            Assert.True(ToastNotificationManager.Shown.ContainsKey("8d1e4b77"));
            // The test expects this id from the poll not to be toasted.
            Assert.False(ToastNotificationManager.Shown.ContainsKey("e0c47d25"));
            Assert.Contains("OMEN_NOTIFICATION_RECEIVED_PerformanceTips", StoreCustomEventLogger.Events);
            // The poll records when it last ran; the second half of the test moves this stamp.
            Assert.True(new OCCCommonStore().LastToastNotificationSeenTimestamp > 0);

            // polled just now: the next power event does not query again; once the poll duration has passed, it does
            StoreCustomEventLogger.Events.Clear();
            await Task.Run(TestEnvironment.Helper.SendToastNotification);
            Assert.Empty(StoreCustomEventLogger.Events);
            // Five hours back is old enough for the test to expect the next call to query again.
            new OCCCommonStore().LastToastNotificationSeenTimestamp = DateTimeOffset.UtcNow.AddHours(-5).ToUnixTimeSeconds();
            await Task.Run(TestEnvironment.Helper.SendToastNotification);
            Assert.Contains("OMEN_NOTIFICATION_RECEIVED_PerformanceTips", StoreCustomEventLogger.Events);
        }

        [Fact]
        public async Task NoPollWithinTheSilentPeriodAfterFirstLogon()
        {
            // The round-trip format stores a first logon at this moment, so the call falls inside
            // the silent period.
            Environment.SetEnvironmentVariable("OMEN_FIRST_LOGON", DateTime.UtcNow.ToString("o"));

            await Task.Run(TestEnvironment.Helper.SendToastNotification);

            Assert.Empty(ToastNotificationManager.Shown);
            // The stamp stays 0, so no poll took place at all.
            Assert.Equal(0, new OCCCommonStore().LastToastNotificationSeenTimestamp);
        }

        [Fact]
        public async Task PollDeletesExpiredAndSubmitsPendingAnalytics()
        {
            // An expiry of 1, one second after the Unix epoch, is long past.
            TestEnvironment.Store("expired-2", change: n => n.ExpiryTimeStamp = 1);
            TestEnvironment.Store("dismiss-2", state: (int)NotificationSF.Dismiss);

            await Task.Run(TestEnvironment.Helper.SendToastNotification);

            Assert.Null(TestEnvironment.Find("expired-2"));
            // The dismissed record gets its analytics sent during the poll, with the DISMISSED
            // event named by FriendlyId, which Store sets to the id.
            Assert.True(TestEnvironment.HasState("dismiss-2", (int)NotificationSF.Analyticssubmitted));
            Assert.Contains("OMEN_NOTIFICATION_DISMISSED_dismiss-2", StoreCustomEventLogger.Events);
        }

        [Fact]
        public void UnlockReshowsWhatIsDueAgain()
        {
            // ToastTimeStamp is in DateTime ticks, unlike ExpiryTimeStamp, which is in Unix
            // seconds.
            var longAgo = DateTime.UtcNow.AddDays(-2).Ticks;
            TestEnvironment.Store("reshow-due", state: (int)NotificationSF.Shown, change: n => (n.ToastTimeStamp, n.RepeatCount) = (longAgo, -1));
            TestEnvironment.Store("reshow-recent", state: (int)NotificationSF.Shown, change: n => (n.ToastTimeStamp, n.RepeatCount) = (DateTime.UtcNow.Ticks, -1));
            // Old enough, but ReshowCount already equals RepeatCount 2, and the test expects it
            // held back, as it does the one shown just now.
            TestEnvironment.Store("reshow-repeated", state: (int)NotificationSF.Shown, change: n => (n.ToastTimeStamp, n.RepeatCount, n.ReshowCount) = (longAgo, 2, 2));

            TestEnvironment.Entry.UserUnlock();

            // The key is the tag of reshow-due, its first eight characters.
            Assert.Equal(new[] { "reshow-d" }, ToastNotificationManager.Shown.Keys);
        }

        [Fact]
        public async Task ForegroundNotificationIsToastedAsAUserNotification()
        {
            // Not stored beforehand: the service only gets it through the background pipe, with no
            // ToastTag set.
            var notification = new Notification
            {
                ID = "c0ffee00-user-notification",
                Category = "SOCIAL",
                Title = "Sam invited you to a party",
                NotificationType = "InAppAndSysTray",
                RequesterClientId = "omen-social",
                RequesterAvatarName = "https://cms.example/avatars/sam.png",
                ExpiryTimeStamp = DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeSeconds(),
            };

            await new SecurePipeClient("IXVEVO.Omen.Features.Services.Notifications.Background").SendMsgAsync(notification);

            Assert.True(TestEnvironment.WaitFor(() => ToastNotificationManager.Shown.ContainsKey("c0ffee00")));
            // The avatar address is expected to end up in the toast content.
            Assert.Contains("sam.png", ToastNotificationManager.Shown["c0ffee00"].Content);
            // The test expects the service to store the record with the id's first eight
            // characters as its tag, as Store does.
            Assert.True(TestEnvironment.WaitFor(() => TestEnvironment.Find(notification.ID)?.ToastTag == "c0ffee00"));
        }

        [Fact]
        public async Task WallpaperCountCreatesTheGalleryNotification()
        {
            // A count of 120 is above 99, so the title is expected to read 99+.
            await new SecurePipeClient("IXVEVO.Omen.Background.NewWallpaperCount").SendMsgAsync(120);

            Assert.True(TestEnvironment.WaitFor(() => TestEnvironment.Received.ContainsKey("IXVEVO.Omen.Background.NotificationBadgeUpdate")));
            var gallery = new NotificationRepositoryHelper().GetLatestNotificationBySubCategory("GALLERY_NEW_IMAGE_COUNT", "GALLERY");
            Assert.Equal("99+ new wallpapers in the OMEN Gallery", gallery.Title);
            // The badge pipe carries a list of notifications; here it holds just the new gallery
            // one.
            var badge = (System.Collections.Generic.List<Notification>)TestEnvironment.Received["IXVEVO.Omen.Background.NotificationBadgeUpdate"].Single();
            Assert.Equal(gallery.ID, badge.Single().ID);
            Assert.True(TestEnvironment.WaitFor(() => ToastNotificationManager.Shown.ContainsKey(gallery.ToastTag)));
            Assert.True(NotificationConfigAccess.NewlyAddedWallpaperTimestampKey > 0);
            // Expiry is three days ahead in Unix seconds, checked within a 60-second window so
            // time spent in the test does not matter.
            Assert.InRange(gallery.ExpiryTimeStamp, DateTimeOffset.Now.AddDays(3).ToUnixTimeSeconds() - 60, DateTimeOffset.Now.AddDays(3).ToUnixTimeSeconds());

            // within a day a new count refreshes the same notification and sends no new badge
            await new SecurePipeClient("IXVEVO.Omen.Background.NewWallpaperCount").SendMsgAsync(5);
            Assert.True(TestEnvironment.WaitFor(() => TestEnvironment.Find(gallery.ID).Title.StartsWith("5 ")));
            // Still one badge message: the refresh sent none.
            Assert.Single(TestEnvironment.Received["IXVEVO.Omen.Background.NotificationBadgeUpdate"]);
        }

        [Fact]
        public async Task UnseenCountGoesToThePublisherCacheAndThePipe()
        {
            TestEnvironment.Store("unseen-1");
            TestEnvironment.Store("unseen-2");
            // Only records without the Shown flag count, so the expected count is 2.
            TestEnvironment.Store("seen-001", state: (int)NotificationSF.Shown);

            await new SecurePipeClient("IXVEVO.Omen.Background.UpdatePublisherCache").SendMsgAsync(0);

            Assert.True(TestEnvironment.WaitFor(() => TestEnvironment.Received.ContainsKey("NamePipe_UnseenNotificationCount")));
            Assert.Equal(2, TestEnvironment.Received["NamePipe_UnseenNotificationCount"].Single());
            // The same count is written to the publisher cache file as JSON.
            Assert.Equal(2, JsonConvert.DeserializeObject<NotificationSharedModel>(File.ReadAllText(NotificationSharedService.PublisherCachePath)).NotificationCount);
        }

        [Fact]
        public async Task ShownToastIsRecorded()
        {
            TestEnvironment.Store("welcome-7", "WELCOME");

            // The pipe takes the id of the toast that was shown.
            await new SecurePipeClient("IXVEVO.Omen.Background.SubmitShownAnalytics").SendMsgAsync("welcome-7");

            Assert.True(TestEnvironment.WaitFor(() => TestEnvironment.HasState("welcome-7", (int)NotificationSF.Shown)));
            // The first show sets ReshowCount to 1.
            Assert.Equal(1, TestEnvironment.Find("welcome-7").ReshowCount);
            Assert.True(AnalyticsRow("welcome-7").ShownTimestamp > 0);
            // Because the category is WELCOME, the welcome timestamp is set too.
            Assert.True(NotificationStore.WelcomeShownTimestamp > 0);
            Assert.Contains("OMEN_NOTIFICATION_SHOWN_welcome-7", StoreCustomEventLogger.Events);
        }

        [Fact]
        public async Task SyncedSettingsHoldBackASwitchedOffCategory()
        {
            await new SecurePipeClient("IXVEVO.Omen.Background.UserNotificationSettings").SendMsgAsync("signed in");
            // The wait ends once the synced settings are saved under UserNotificationSettings.
            Assert.True(TestEnvironment.WaitFor(() => SettingsFile.Get<JObject>("UserNotificationSettings", null) != null));

            TestEnvironment.Helper.SendToast(TestEnvironment.Store("promotion-8", "PROMOTION"));
            TestEnvironment.Helper.SendToast(TestEnvironment.Store("tips-0008", "TIPS"));

            // The test expects the synced settings to switch PROMOTION off while TIPS still shows;
            // the key is the tag of tips-0008.
            Assert.Equal(new[] { "tips-000" }, ToastNotificationManager.Shown.Keys);
        }

        [Fact]
        public async Task InAppNotificationsAreSynced()
        {
            await new SecurePipeClient("IXVEVO.Omen.Background.SyncUserNotifications").SendMsgAsync("sync");

            Assert.True(TestEnvironment.WaitFor(() => TestEnvironment.Find("71aa0e3c-friend-request") != null));
        }

        [Fact]
        public void LoadedConfigRestartsThePollTimerAndStoresItsFlags()
        {
            // PollFrequencySec is in seconds: 120 becomes a timer interval of 120000 ms.
            var config = JObject.Parse("{ \"OmenToastNotification\": { \"PollFrequencySec\": 120, \"BlockInFullscreenMode\": true, \"MicrosoftCustomEventEnabled\": false } }");

            CustomEventHandler.Raise(null, new ConfigEventArg { EventArg = config });

            Assert.True(TestEnvironment.WaitFor(() => TestEnvironment.Helper._updateTimer.Interval == 120000));
            Assert.True(NotificationStore.NotificationBlockInFullscreenModeEnabled);
            Assert.True(TestEnvironment.WaitFor(() => !NotificationStore.NotificationMSCustomEventsEnabled));
        }

        [Fact]
        public void ToastActionsRecordDismissOrBlocked()
        {
            // Each id has at least eight characters, which Store needs to cut the tag.
            foreach (var id in new[] { "clicked-11", "cancel-011", "failed-011" })
            {
                TestEnvironment.Helper.SendToast(TestEnvironment.Store(id));
            }

            // The activation string names the action and the remote id.
            ToastNotificationManager.Shown["clicked-"].RaiseActivated("action=Toast_DoNothingDismiss&remoteId=clicked-11");
            ToastNotificationManager.Shown["cancel-0"].RaiseDismissed(ToastDismissalReason.UserCanceled);
            ToastNotificationManager.Shown["failed-0"].RaiseFailed();

            // The analytics row may not exist yet, so ?. lets the wait keep polling instead of
            // throwing.
            Assert.True(TestEnvironment.WaitFor(() => AnalyticsRow("clicked-11")?.DismissTimestamp > 0));
            Assert.True(TestEnvironment.HasState("clicked-11", (int)(NotificationSF.Dismiss | NotificationSF.Analyticssubmitted)));
            // A user cancel sets Dismiss and stamps the dismiss time.
            Assert.True(TestEnvironment.HasState("cancel-011", (int)NotificationSF.Dismiss));
            Assert.True(AnalyticsRow("cancel-011").DismissTimestamp > 0);
            // A failed toast is recorded as blocked and logged with a BLOCKED event.
            Assert.True(TestEnvironment.HasState("failed-011", (int)NotificationSF.BlockedSFMask));
            Assert.Contains("OMEN_NOTIFICATION_BLOCKED_failed-011", StoreCustomEventLogger.Events);
        }

        [Fact]
        public void ScheduledToastWaitsForItsTime()
        {
            // Local time two seconds ahead, in the HH:mm:ss form ScheduleAt uses.
            var scheduleAt = DateTime.Now.AddSeconds(2).ToString("HH:mm:ss");
            var content = new OmenNotification { Id = "schedule-12", Title = "Later", ScheduleAt = scheduleAt };
            // The time goes on both the record and its serialized content.
            TestEnvironment.Helper.SendToast(TestEnvironment.Store("schedule-12", change: n => (n.ScheduleAt, n.Content) = (scheduleAt, JsonConvert.SerializeObject(content))));

            // Right after SendToast nothing shows and the record is marked Scheduled; the toast is
            // expected within 15 seconds.
            Assert.Empty(ToastNotificationManager.Shown);
            Assert.True(TestEnvironment.HasState("schedule-12", (int)NotificationSF.Scheduled));
            Assert.True(TestEnvironment.WaitFor(() => ToastNotificationManager.Shown.ContainsKey("schedule"), seconds: 15));
        }

        [Theory]
        [InlineData("25:00:00")]
        [InlineData("12:61:00")]
        [InlineData("noon")]
        [InlineData("00:00:01")]
        public void MalformedOrPassedTimeToastsAtOnce(string scheduleAt)
        {
            var content = new OmenNotification { Id = "schedule-bad", Title = "Now", ScheduleAt = scheduleAt };
            // Here the time is only in the content; the record's ScheduleAt stays unset.
            TestEnvironment.Helper.SendToast(TestEnvironment.Store("schedule-bad", change: n => n.Content = JsonConvert.SerializeObject(content)));

            Assert.True(ToastNotificationManager.Shown.ContainsKey("schedule"));
            Assert.False(TestEnvironment.HasState("schedule-bad", (int)NotificationSF.Scheduled));
        }

        /// <summary>
        /// With fullscreen blocking on, PriorityOnly or AlarmsOnly focus assist holds the toast,
        /// and so does a locked session with focus assist off; off and unlocked shows it.
        /// </summary>
        [Theory]
        [InlineData("PriorityOnly", "false", false)]
        [InlineData("AlarmsOnly", "false", false)]
        [InlineData("Off", "true", false)]
        [InlineData("Off", "false", true)]
        public void FocusAssistOrLockHoldsToastsWhenBlockingInFullscreen(string focusAssist, string locked, bool shown)
        {
            NotificationStore.NotificationBlockInFullscreenModeEnabled = true;
            Environment.SetEnvironmentVariable("OMEN_FOCUS_ASSIST", focusAssist);
            Environment.SetEnvironmentVariable("OMEN_SESSION_LOCKED", locked);
            TestEnvironment.Store("pending-13");
            // Stopping a timer left from start-up or an earlier case lets the last check see only
            // what this call started.
            TestEnvironment.Helper._focusAssistTimer?.Stop();

            TestEnvironment.Helper.ShowNotificationBasedOnFocusAssistState();

            Assert.Equal(shown, ToastNotificationManager.Shown.ContainsKey("pending-"));
            // A held toast leaves the focus-assist timer running; a shown one does not.
            Assert.Equal(!shown, TestEnvironment.Helper._focusAssistTimer?.Enabled == true);
        }

        [Theory]
        [InlineData("DisabledForApplication")]
        [InlineData("DisabledForUser")]
        public void ToastsSwitchedOffRecordTheBlock(string setting)
        {
            Environment.SetEnvironmentVariable("OMEN_TOAST_SETTING", setting);

            // Both settings keep the toast off the screen and record it as blocked with analytics
            // submitted.
            TestEnvironment.Helper.SendToast(TestEnvironment.Store("blocked-14"));

            Assert.Empty(ToastNotificationManager.Shown);
            Assert.True(TestEnvironment.HasState("blocked-14", (int)(NotificationSF.BlockedSFMask | NotificationSF.Analyticssubmitted)));
            var row = AnalyticsRow("blocked-14");
            // DisabledForApplication stamps BlockForOGHTimestamp and DisabledForUser stamps
            // BlockForAllTimestamp, never both.
            Assert.Equal(setting == "DisabledForApplication", row.BlockForOGHTimestamp > 0);
            Assert.Equal(setting == "DisabledForUser", row.BlockForAllTimestamp > 0);
        }
    }
}
