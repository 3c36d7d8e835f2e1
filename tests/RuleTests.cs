/*
 * Checks the priority engine's order and hold-back rules and the reshow period, through the shared
 * helper and unlock events.
 */
namespace IXVEVO.Omen.Tests
{
    using System;
    using System.Collections.Generic;
    using global::Windows.UI.Notifications;
    using IXVEVO.Omen.Core.Common.Events.Mediator;
    using IXVEVO.Omen.Features.Services.Notifications.Background.NotificationPriorityEngine;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Enums;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Utilities;
    using Xunit;

    public class RuleTests
    {
        /// <summary>
        /// One day in seconds: 86400.
        /// </summary>
        private const long Day = 24 * 60 * 60;

        public RuleTests()
        {
            TestEnvironment.Reset();
        }

        [Fact]
        public void HighestPriorityFirstThenEachCategorysRule()
        {
            var published = new List<string>();
            // Collects the ids the engine publishes, in order; Item1 of each payload is the
            // notification.
            EventAggregator.GetEvent<PriorityEngineEvent>().Subscribe(toast => published.Add(toast.Item1.ID));
            TestEnvironment.Store("low-00015", priority: 1);
            TestEnvironment.Store("high-0015", priority: NotificationConstants.HIGHEST_PRIORITY_NOTIFICATION);
            TestEnvironment.Store("welcome-15", "WELCOME", priority: 2);

            TestEnvironment.Helper.SendScheduledToastNotification();
            // Expected order: the highest priority first, then the WELCOME toast with priority 2,
            // then priority 1.
            Assert.Equal(new[] { "high-0015", "welcome-15", "low-00015" }, published);

            // a toast was shown just now and the welcome toast before: only the highest priority goes
            published.Clear();
            // Shown times here are in DateTime ticks.
            new ToastNotificationAnalyticsRepositoryWrapper(false).UpdateToastShownAnalytics("earlier", DateTime.UtcNow.Ticks);
            NotificationStore.WelcomeShownTimestamp = DateTime.UtcNow.Ticks;
            TestEnvironment.Helper.SendScheduledToastNotification();
            Assert.Equal(new[] { "high-0015" }, published);
        }

        /// <summary>
        /// Worked cases: forced with 60 s gives 7 days (604800 s); forced with 8 days keeps 8 days;
        /// not forced with 0 falls back to one day; not forced with 60 keeps 60.
        /// </summary>
        [Theory]
        [InlineData(true, 60, 7 * Day)]
        [InlineData(true, 8 * Day, 8 * Day)]
        [InlineData(false, 0, Day)]
        [InlineData(false, 60, 60)]
        public void ReshowDurationIsAtLeastSevenDaysWhenForced(bool forceReshow, long reshowDuration, long expected)
        {
            Assert.Equal(expected, TestEnvironment.Helper.GetReshowTimeDuration(forceReshow, reshowDuration));
        }

        [Theory]
        [InlineData(false, false)]
        [InlineData(true, true)]
        public void DismissedToastIsReshownOnlyWhenForced(bool forceReshow, bool reshown)
        {
            // Eight days is past the seven-day minimum of a forced reshow, so only the force flag
            // decides.
            var eightDaysAgo = DateTime.UtcNow.AddDays(-8).Ticks;
            TestEnvironment.Store("dismissed-r", state: (int)(NotificationSF.Shown | NotificationSF.Dismiss), change: n => (n.ToastTimeStamp, n.RepeatCount, n.ForceReshow) = (eightDaysAgo, -1, forceReshow));

            TestEnvironment.Entry.UserUnlock();

            // The key is the tag, the first eight characters of dismissed-r.
            Assert.Equal(reshown, ToastNotificationManager.Shown.ContainsKey("dismisse"));
        }
    }
}
