/*
 * Checks the shared notification layer against the test data folder: the repository helper's
 * queries by state, expiry and category, the pipe round trip of a full Notification, and the
 * analytics wrapper's gating by the custom-events flag. Each test stores records through
 * TestEnvironment.Store and reads them back through NotificationRepositoryHelper or the stub event
 * logger, so each result relies on Reset having emptied the tables first.
 */
namespace IXVEVO.Omen.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Linq;
    using System.Threading.Tasks;
    using IXVEVO.Omen.Core.Common.PipeUtility;
    using IXVEVO.Omen.Core.Utilities;
    using IXVEVO.Omen.Features.Services.Notifications.Common;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Enums;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Models;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Utilities;
    using IXVEVO.Omen.Stubs;
    using Newtonsoft.Json;
    using Xunit;

    public class CommonTests
    {
        private readonly NotificationRepositoryHelper _repositoryHelper;

        /// <summary>
        /// xUnit builds a new instance for each test, so Reset runs before every test here and no
        /// records carry over.
        /// </summary>
        public CommonTests()
        {
            TestEnvironment.Reset();
            this._repositoryHelper = new NotificationRepositoryHelper();
        }

        [Fact]
        public void RepositorySeparatesPendingShownDismissedBlockedExpiredAndScheduled()
        {
            TestEnvironment.Store("pending-1");
            TestEnvironment.Store("schedule-1", state: (int)NotificationSF.Scheduled);
            TestEnvironment.Store("shown-01", state: (int)NotificationSF.Shown);
            TestEnvironment.Store("dismiss-1", state: (int)(NotificationSF.Shown | NotificationSF.Dismiss));
            TestEnvironment.Store("blocked-1", state: (int)NotificationSF.BlockedSFMask);
            // Expired one second ago but otherwise pending, so it shows which queries drop expired
            // records and which still return them.
            TestEnvironment.Store("expired-1", change: notification => notification.ExpiryTimeStamp = DateTimeOffset.UtcNow.AddSeconds(-1).ToUnixTimeSeconds());

            // Sorting the ids makes the check independent of the repository's order; the expired
            // record is expected to be left out here.
            Assert.Equal(new[] { "pending-1", "schedule-1" }, this._repositoryHelper.GetNotificationsFromRepo().Select(n => n.ID).OrderBy(id => id));
            Assert.Equal(new[] { "dismiss-1", "shown-01" }, this._repositoryHelper.GetReshowToastNotifications().Select(n => n.ID).OrderBy(id => id));
            // State-flag queries do not filter on expiry: the expired record has state 0 like
            // pending-1 and is returned.
            Assert.Equal(new[] { "expired-1", "pending-1" }, this._repositoryHelper.GetNotificationsByStateFlags(NotificationSF.Created).Select(n => n.ID).OrderBy(id => id));
            // Both the blocked record and the shown-and-dismissed record are expected to still
            // need analytics.
            Assert.Equal(new[] { "blocked-1", "dismiss-1" }, this._repositoryHelper.GetNotificationsByStateFlags(NotificationSF.AnalyticsRequired).Select(n => n.ID).OrderBy(id => id));

            // Only the expired record is removed; pending-1 remains.
            this._repositoryHelper.DeleteExpiredToastNotifications();
            Assert.Null(TestEnvironment.Find("expired-1"));
            Assert.NotNull(TestEnvironment.Find("pending-1"));
        }

        [Fact]
        public void LatestBySubCategoryIsTheNewestOfThatCategoryAndSubCategory()
        {
            TestEnvironment.Store("gallery-old", "GALLERY", change: n => (n.SubCategory, n.CreatedAt) = ("GALLERY_NEW_IMAGE_COUNT", 1));
            TestEnvironment.Store("gallery-new", "GALLERY", change: n => (n.SubCategory, n.CreatedAt) = ("GALLERY_NEW_IMAGE_COUNT", 2));
            // Same subcategory and the newest CreatedAt, but category TIPS, so it is skipped for
            // GALLERY and the GALLERY record with CreatedAt 2 wins.
            TestEnvironment.Store("tips-newest", "TIPS", change: n => (n.SubCategory, n.CreatedAt) = ("GALLERY_NEW_IMAGE_COUNT", 3));

            Assert.Equal("gallery-new", this._repositoryHelper.GetLatestNotificationBySubCategory("GALLERY_NEW_IMAGE_COUNT", "GALLERY").ID);
            Assert.Null(this._repositoryHelper.GetLatestNotificationBySubCategory("OTHER", "GALLERY"));
        }

        [Fact]
        public async Task NotificationKeepsEveryFieldThroughThePipe()
        {
            // A new GUID in the name keeps this server apart from the pipes of other tests.
            var pipeName = "IXVEVO.Omen.Tests." + Guid.NewGuid().ToString("N");
            var received = new ConcurrentQueue<object>();
            new SecurePipeServerV2(pipeName, received.Enqueue, false, 1).StartServer();
            var notification = TestEnvironment.Store("pipe-notification", "SOCIAL", state: 5, priority: 2, change: n =>
            {
                (n.RequesterClientId, n.ScheduleAt, n.ForceReshow, n.ReShowTimeDuration, n.UseMessageTemplate) = ("client", "10:00:00", true, 60, true);
            });

            await new SecurePipeClient(pipeName).SendMsgAsync(notification);

            Assert.True(TestEnvironment.WaitFor(() => received.Count == 1));
            // Comparing the JSON of both objects checks every serialized field at once, and IsType
            // checks that the message came back as a Notification.
            Assert.Equal(JsonConvert.SerializeObject(notification), JsonConvert.SerializeObject(Assert.IsType<Notification>(received.Single())));
        }

        [Fact]
        public void AnalyticsAreSentAndMarkedOnlyWhileCustomEventsAreEnabled()
        {
            var analytics = new NotificationAnalyticsWrapper();
            var notification = new Notification { ID = "analytics-1", FriendlyId = "Friendly", State = (int)NotificationSF.Dismiss };

            // With custom events off, nothing is logged and the state is left unchanged.
            NotificationStore.NotificationMSCustomEventsEnabled = false;
            analytics.SubmitAnalytics(notification, new OCCCommonStore());
            Assert.Empty(StoreCustomEventLogger.Events);
            Assert.Equal((int)NotificationSF.Dismiss, notification.State);

            NotificationStore.NotificationMSCustomEventsEnabled = true;
            analytics.SubmitAnalytics(notification, new OCCCommonStore());
            Assert.Equal(new[] { "OMEN_NOTIFICATION_DISMISSED_Friendly" }, StoreCustomEventLogger.Events);
            // With them on, the DISMISSED event uses FriendlyId, and Analyticssubmitted is added
            // to the existing Dismiss flag.
            Assert.Equal((int)(NotificationSF.Dismiss | NotificationSF.Analyticssubmitted), notification.State);

            notification.State = (int)NotificationSF.BlockedSFMask;
            analytics.SubmitAnalytics(notification, new OCCCommonStore());
            // The earlier DISMISSED event stays in the list, so only the last entry is checked.
            Assert.Equal("OMEN_NOTIFICATION_BLOCKED_Friendly", StoreCustomEventLogger.Events.Last());
        }
    }
}
