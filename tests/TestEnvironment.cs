/*
 * Sets up the single shared world every test class runs in: a new temporary data folder, a stub
 * notification server on a free loopback port, recording servers for two foreground pipes, and one
 * started Entry. The static constructor prepares folder, server and pipes before any member is
 * used; the Entry starts lazily, and Reset touches it first so start-up work has ended before
 * tables are emptied. Tests run one at a time, as this attribute sets, because all of this state
 * is static and shared.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace IXVEVO.Omen.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Threading;
    using global::Windows.UI.Notifications;
    using IXVEVO.Omen.Core.Common.Enums;
    using IXVEVO.Omen.Core.Common.PipeUtility;
    using IXVEVO.Omen.Core.Utilities;
    using IXVEVO.Omen.Features.Services.Notifications.Background;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Models;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Repository;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Utilities;
    using IXVEVO.Omen.Stubs;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// One data folder, one stub notification server and one Entry for the whole test run, as the background service has.
    /// </summary>
    internal static class TestEnvironment
    {
        /// <summary>
        /// Messages from the foreground pipes keyed by pipe name; a pipe's queue appears with its
        /// first message after the last Reset.
        /// </summary>
        public static readonly ConcurrentDictionary<string, ConcurrentQueue<object>> Received = new ConcurrentDictionary<string, ConcurrentQueue<object>>();

        private static readonly Lazy<Entry> LazyEntry = new Lazy<Entry>(() =>
        {
            // Built once per run; Initial starts the service and its start-up downloads and syncs.
            var entry = new Entry();
            entry.Initial();

            // the start-up downloads and syncs run on their own: let them end before a test changes what they use
            WaitFor(() => File.Exists(Path.Combine(SettingsFile.DataFolder, "notification.wav"))
                && SettingsFile.Get<JObject>("UserNotificationSettings", null) != null
                && new NotificationRepositoryHelper().GetNotificationById("71aa0e3c-friend-request") != null);
            return entry;
        });

        static TestEnvironment()
        {
            // Points the data folder at a new temporary directory before the server address is
            // written to settings.
            Environment.SetEnvironmentVariable(SettingsFile.DataFolderVariable, Directory.CreateTempSubdirectory("omen-tests").FullName);
            // The server serves the files of the data folder next to the test binaries.
            Server = StartServer(Path.Combine(AppContext.BaseDirectory, "data"));
            SettingsFile.Set("NotificationServerUrl", Server.Address);
            Environment.SetEnvironmentVariable("OMEN_SIGNED_IN_USER", "user1");
            foreach (var foregroundPipe in new[] { "IXVEVO.Omen.Background.NotificationBadgeUpdate", "NamePipe_UnseenNotificationCount" })
            {
                // GetOrAdd makes the pipe's queue again after Reset cleared the dictionary.
                new SecurePipeServerV2(foregroundPipe, message => Received.GetOrAdd(foregroundPipe, name => new ConcurrentQueue<object>()).Enqueue(message), false, 3).StartServer();
            }
        }

        public static NotificationServer Server { get; }

        public static Entry Entry => LazyEntry.Value;

        /// <summary>
        /// Read by reflection from Entry's private field on each access; if the field is renamed,
        /// GetField returns null and this throws.
        /// </summary>
        public static NotificationBgHelper Helper => (NotificationBgHelper)typeof(Entry).GetField("_notificationBgHelper", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Entry);

        public static NotificationServer StartServer(string dataFolder)
        {
            // Binding to port 0 lets the system pick a free port; the listener is stopped to
            // release it for the server.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var server = new NotificationServer(port, dataFolder);
            server.Start();
            return server;
        }

        /// <summary>
        /// Empties the notifications and toast analytics and puts the machine back to toasts on, no focus assist, signed in.
        /// </summary>
        public static void Reset()
        {
            // Touching Entry starts it on first use, so its start-up waits end before the tables
            // are cleared.
            _ = Entry;
            using (var repository = new NotificationsRepository(false))
            {
                repository.DeleteAll<Notification>();
                repository.DeleteAll<ToastNotificationAnalytics>();
            }

            foreach (var variable in new[] { "OMEN_TOAST_SETTING", "OMEN_FOCUS_ASSIST", "OMEN_SESSION_LOCKED", "OMEN_FIRST_LOGON" })
            {
                Environment.SetEnvironmentVariable(variable, null);
            }

            // Set after the loop so every test starts signed in as user1.
            Environment.SetEnvironmentVariable("OMEN_SIGNED_IN_USER", "user1");
            // Dropping the synced settings and the poll stamp lets each test start as if no sync
            // or poll had run.
            SettingsFile.Set("UserNotificationSettings", null);
            SettingsFile.Set("LastToastNotificationSeenTimestamp", 0);
            NotificationStore.NotificationMSCustomEventsEnabled = true;
            NotificationStore.NotificationBlockInFullscreenModeEnabled = false;
            NotificationStore.WelcomeShownTimestamp = 0;
            NotificationConfigAccess.NewlyAddedWallpaperTimestampKey = 0;
            ToastNotificationManager.Shown.Clear();
            StoreCustomEventLogger.Events.Clear();
            Received.Clear();
        }

        /// <summary>
        /// A notification from the server, stored as the poll stores it. Its toast tag is the id's first eight characters.
        /// </summary>
        public static Notification Store(string id, string category = "TIPS", int state = 0, int priority = 1, Action<Notification> change = null)
        {
            var omenNotification = new OmenNotification { Id = id, Title = "Title of " + id, Category = category, NotificationType = NotificationType.ToastAndInApp };
            // The content is serialized before change runs, so edits to the record's fields do not
            // reach Content; tests that need that set Content themselves. An id shorter than eight
            // characters makes the Substring for the tag throw.
            var notification = new Notification
            {
                ID = id,
                ToastTag = id.Substring(0, 8),
                FriendlyId = id,
                Category = category,
                State = state,
                Priority = priority,
                Content = JsonConvert.SerializeObject(omenNotification),
                ExpiryTimeStamp = DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeSeconds(),
            };
            // change runs before the insert, so its edits are what gets stored.
            change?.Invoke(notification);
            new NotificationRepositoryHelper().InsertOrUpdate(notification);
            return notification;
        }

        public static Notification Find(string id)
        {
            return new NotificationRepositoryHelper().GetNotificationById(id);
        }

        public static bool HasState(string id, int flags)
        {
            // Every bit of flags must be set; a missing record gives null, which never equals
            // flags, so the result is false. Example: State Shown|Dismiss with flags Dismiss gives
            // true.
            return (Find(id)?.State & flags) == flags;
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 10)
        {
            // Checks the condition every 50 ms, returning true as soon as it holds and false once
            // the deadline has passed; the default wait is 10 seconds.
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                {
                    return false;
                }

                Thread.Sleep(50);
            }

            return true;
        }
    }
}
