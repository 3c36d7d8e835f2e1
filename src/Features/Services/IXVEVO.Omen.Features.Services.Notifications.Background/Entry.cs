/*
 * Runs the background side of notifications: Initial builds one NotificationBgHelper and every
 * later timer, power, unlock, pipe and config call goes through it, so Initial must run before
 * them. Configuration read from the registry at startup, and later from config events, sets the
 * poll interval, the fullscreen-blocking flag and the custom-event flag kept in NotificationStore.
 * Named-pipe servers take messages from foreground modules. Each callback either hands work to the
 * helper or runs a sync helper. The unseen-notification count moves from the database to the
 * publisher cache and then out on a pipe.
 */
namespace IXVEVO.Omen.Features.Services.Notifications.Background
{
    using System;
    using System.Threading.Tasks;
    using IXVEVO.Omen.Core.Background.Basic;
    using IXVEVO.Omen.Core.Common.Events;
    using IXVEVO.Omen.Core.Common.Extensions;
    using IXVEVO.Omen.Core.Common.PipeUtility;
    using IXVEVO.Omen.Core.Common.Utilities;
    using IXVEVO.Omen.Core.Utilities;
    using IXVEVO.Omen.Features.Services.Notifications.Background.NotificationPriorityEngine;
    using IXVEVO.Omen.Features.Services.Notifications.Background.PublisherCache;
    using IXVEVO.Omen.Features.Services.Notifications.Common;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Models;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Utilities;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Utility;
    using Newtonsoft.Json.Linq;

    public class Entry : BaseEntry
    {
        /// <summary>
        /// Stays null until Initial assigns it, so PowerEvent, UserUnlock, the gallery callback and
        /// a changed poll interval in ProcessConfig all depend on Initial having run first.
        /// </summary>
        private NotificationBgHelper _notificationBgHelper;

        /// <summary>
        /// Starts at the default and is changed only by ProcessConfig. It is compared against each
        /// new config value to decide whether the timer must restart.
        /// </summary>
        double _pollDurationSeconds = NotificationConstants.POLL_FREQUENCY_DEFAULT_SEC;

        private string ClassName => typeof(Entry).Name;

        public override bool Initial()
        {
            var commonStore = new OCCCommonStore();
            // The same OCCCommonStore instance fills the first two constructor parameters. The
            // analytics wrapper is marked as not foreground.
            _notificationBgHelper = new NotificationBgHelper(commonStore, commonStore, new NotificationsBgUtility(), new NotificationUtilitiesWrapper(), new NotificationAnalyticsWrapper(), new NotificationRepositoryHelper(), new ToastNotificationAnalyticsRepositoryWrapper(isForegroundNotification: false), new PriorityEngine());
            if (FeatureToggle.Instance.ShouldEnableUserNotification())
            {
                DownloadNotificationsTemplate();
            }

            // Sets the flag to true before any config is read. ProcessConfig only replaces it when
            // the config has a toast section; if that section lacks the custom-event key, the flag
            // becomes false. With no toast section at all it stays true.
            SetCustomEventFlag(flag: true);
            this.LogInfo($"{nameof(Initial)}: Microsoft custom event config value - {NotificationStore.NotificationMSCustomEventsEnabled}");
            // Runs synchronously with the registry config before the timer starts. If that
            // config's poll interval differs from the default, ProcessConfig already starts the
            // timer once, and the next StartTimer call uses the updated interval.
            this.ProcessConfig(NotificationStore.GetConfigEventFromRegistry);
            // Subscribes only after the stored config has been applied. Later config events are
            // processed on the thread pool.
            CustomEventHandler.EventHandler += this.ConfigLoaded_eventHandler;

            _notificationBgHelper.StartTimer(pollDurationSeconds: this._pollDurationSeconds);
            _notificationBgHelper.SendScheduledToastNotification();
            _notificationBgHelper.ShowNotificationBasedOnFocusAssistState();

            this.StartGalleryNotificationPipeServer();

            this.StartPublisherCachePipeServer();

            this.LogInfo("Initial: Show pending local Notifications BasedOnFocusAssistState");

            if (this.ShouldEnableInAppNotification())
            {
                this.StartNotificationPipeServer();
                this.LogInfo("Initial: StartNotificationPipeServer");

                if (FeatureToggle.Instance.ShouldEnableUserNotification())
                {
                    this.StartUserNotificationSettingsPipeServer();
                    this.LogInfo("Initial: StartUserNotificationSettingsPipeServer");

                    // Syncs settings now only for a logged-in user. Otherwise the settings pipe
                    // server started above triggers the sync when a login event arrives.
                    if (NotificationUtilities.IsUserLoggedIn())
                    {
                        this.SyncNotificationSettings(msg: null);
                    }

                    this.SyncInAppNotificationsAndStartServer();

                    // Returns a Task that is not awaited, so Initial goes on without waiting for
                    // the download, and any failure does not surface here.
                    this.DownloadNotificationConfigAudioFile();
                }
            }

            return base.Initial();
        }

        internal void SyncInAppNotificationsAndStartServer()
        {
            this.SyncInAppNotifications(null);
            // Syncs once right away and then on every pipe message. The message content is
            // ignored, and each call starts a fresh CheckNotificationsAsyncV1.
            new SecurePipeServerV2("IXVEVO.Omen.Background.SyncUserNotifications", this.SyncInAppNotifications, isSystemPermission: false, 3).StartServer();
        }

        private void SyncInAppNotifications(object msg)
        {
            var notificationBg = new NotificationsBgUtility();
            notificationBg.CheckNotificationsAsyncV1();
        }

        internal void StartUserNotificationSettingsPipeServer()
        {
            // Repeats the in-app check made in Initial, so a direct call still starts nothing when
            // the feature is off.
            if (this.ShouldEnableInAppNotification())
            {
                new SecurePipeServerV2("IXVEVO.Omen.Background.UserNotificationSettings", this.SyncNotificationSettings, isSystemPermission: false, 3).StartServer();
                this.LogInfo(this.ClassName + ": Started pipe server to receive event on successful login");
            }
        }

        internal async Task DownloadNotificationConfigAudioFile()
        {
            await NotificationConfigAccess.DownloadNotificationConfigAndAudioFile();
        }

        public override void PowerEvent(object arg)
        {
            // Sends any due toast before the base class handles the power event.
            this._notificationBgHelper.SendToastNotification();
            base.PowerEvent(arg);
        }

        public override void UserUnlock()
        {
            _notificationBgHelper.ReshowNotification();
            base.UserUnlock();
        }

        internal virtual void DownloadNotificationsTemplate()
        {
            _notificationBgHelper.GetNotificationTemplate();
        }

        private void SyncNotificationSettings(object msg)
        {
            var notificationSettingsBgHelper = new NotificationSettingsBgHelper();
            notificationSettingsBgHelper.SyncNotificationSettings();
        }

        internal void StartNotificationPipeServer()
        {
            new SecurePipeServerV2("IXVEVO.Omen.Features.Services.Notifications.Background", this.ReceiveMessage, isSystemPermission: false, 3).StartServer();
            this.LogInfo(this.ClassName + ": Started pipe server to receive event from notification module foreground");
        }

        internal void StartPublisherCachePipeServer()
        {
            // Fills the cache once at startup. The callback ignores its argument, so a placeholder
            // object is enough.
            this.UpdatePublisherCache(new object());
            new SecurePipeServerV2("IXVEVO.Omen.Background.UpdatePublisherCache", this.UpdatePublisherCache, isSystemPermission: false, 3).StartServer();
            this.LogInfo(this.ClassName + ": Started pipe server to receive event for updating publisher cache for unseen notifications");
        }

        private void UpdatePublisherCache(object msg)
        {
            // Reads the unseen count from the database, writes it into the publisher cache, and
            // then pushes the same count over a pipe. SendMsgAsync is not awaited.
            var notification = new NotificationSharedModel();

            // get unseen notification count from notification event table
            notification.NotificationCount = NotificationUtilities.GetUnseenNotificationsCountFromDB();

            // update the count in publisher cache and update the model
            NotificationSharedService.UpdateNotificationPublisherCache(notification);
            var securePipeClient = new SecurePipeClient("NamePipe_UnseenNotificationCount");
            securePipeClient.SendMsgAsync(notification.NotificationCount);
        }

        private void ReceiveMessage(object msg)
        {
            this.LogInfo(this.ClassName + ": Received event from notificationmodule to update toast notification.");
            this.UpdateNotifications(msg, null);
        }

        internal void StartGalleryNotificationPipeServer()
        {
            new SecurePipeServerV2("IXVEVO.Omen.Background.NewWallpaperCount", this.ReceiveGalleryMessage, isSystemPermission: false, 3).StartServer();
            this.LogInfo(this.ClassName + ": Started pipe server to receive event from Image gallery module foreground");
        }

        private void ReceiveGalleryMessage(object msg)
        {
            // Only an int message does anything beyond the log. For example, 5 creates a
            // notification for five new images, shows it subject to the focus-assist state, and
            // then refreshes the unseen count.
            if (msg is int wallpaperCount)
            {
                this._notificationBgHelper.CreateNewlyAddedImageCountNotification(wallpaperCount);
                this._notificationBgHelper.ShowNotificationBasedOnFocusAssistState();
                this.UpdatePublisherCache(new object());
            }

            this.LogInfo("ReceiveGalleryMessage: Finished.");
        }

        // update notification
        private void UpdateNotifications(object source, System.Timers.ElapsedEventArgs e)
        {
            // Fire-and-forget, so the pipe callback returns at once. The cast to Notification
            // happens inside the task, so a message of another type faults the task instead of the
            // callback. The ElapsedEventArgs parameter is unused.
            _ = Task.Run(() =>
            {
                var notification = (Notification)source;
                this.LogInfo("UpdateNotifications: Sending request to SendToast");
                this._notificationBgHelper.SendToast(notification, isUserNotification: true);
            }).ConfigureAwait(continueOnCapturedContext: false);
        }

        internal virtual void LogError(string msg)
        {
            OMENEventSource.Log.Error(msg);
        }

        internal virtual void LogInfo(string msg)
        {
            OMENEventSource.Log.Info(msg);
        }

        /// <summary>
        /// Writes the static store value and returns it read back, so callers and tests see what
        /// was stored. It is virtual so it can be overridden.
        /// </summary>
        internal virtual bool SetCustomEventFlag(bool flag)
        {
            NotificationStore.NotificationMSCustomEventsEnabled = flag;
            return NotificationStore.NotificationMSCustomEventsEnabled;
        }

        internal virtual bool SetBlockedInFullscreenModeFlag(bool flag)
        {
            NotificationStore.NotificationBlockInFullscreenModeEnabled = flag;
            return NotificationStore.NotificationBlockInFullscreenModeEnabled;
        }

        internal bool ShouldEnableInAppNotification()
        {
            return FeatureToggle.Instance.ShouldEnableInAppNotification();
        }

        private void ConfigLoaded_eventHandler(object sender, System.EventArgs e)
        {
            _ = Task.Run(() =>
            {
                if (e != null)
                {
                    // A non-null argument that is not a ConfigEventArg yields a null config, which
                    // ProcessConfig ignores.
                    var config = (e as ConfigEventArg)?.EventArg;
                    this.ProcessConfig(config);
                }
            });
        }

        internal void ProcessConfig(JObject config)
        {
            if (config != null)
            {
                // Any setting below is applied only when the config has a toast-notification
                // section.
                if (config.ContainsKey(NotificationConstants.OMEN_TOAST_NOTIFICATION))
                {
                    // check for poll duration
                    var value = config[NotificationConstants.OMEN_TOAST_NOTIFICATION][NotificationConstants.POLL_FREQUENCY_SEC];
                    if (value != null)
                    {
                        // Parses with the current culture. For example, "30" becomes 30.0, and if
                        // the existing interval is already 30 the timer is left alone. A
                        // non-numeric value throws out of ProcessConfig before the fullscreen and
                        // custom-event settings are read.
                        double pollDuration = double.Parse(value.ToString());
                        this.LogInfo($"{nameof(ConfigLoaded_eventHandler)}: PollDuration new {pollDuration}");
                        this.LogInfo($"{nameof(ConfigLoaded_eventHandler)}: PollDuration existing {_pollDurationSeconds}");

                        // We should update the timer only
                        // when duration is changed
                        if (pollDuration != this._pollDurationSeconds)
                        {
                            this._pollDurationSeconds = pollDuration;
                            this._notificationBgHelper.StartTimer(pollDurationSeconds: this._pollDurationSeconds);
                        }
                    }

                    // check for blocking toast notification in fullscreen mode
                    var blockNotificationInFullscreenModeConfig = config[NotificationConstants.OMEN_TOAST_NOTIFICATION][NotificationConstants.BLOCK_IN_FULLSCREEN_MODE];
                    if (blockNotificationInFullscreenModeConfig != null)
                    {
                        // The explicit bool conversion of the token throws if the value is not
                        // boolean-compatible, and that exception is not caught here.
                        this.SetBlockedInFullscreenModeFlag((bool)blockNotificationInFullscreenModeConfig);
                        this.LogInfo($"{nameof(ConfigLoaded_eventHandler)}: BLOCK_IN_FULLSCREEN_MODE config value - {NotificationStore.NotificationBlockInFullscreenModeEnabled}");
                    }

                    // check for Microsoft custom events flag
                    try
                    {
                        // Only this step sits in a try, so a bad custom-event value is logged and
                        // leaves the previous flag in place.
                        this.SetCustomEventFlagFromConfig(config);
                        this.LogInfo($"{nameof(ConfigLoaded_eventHandler)}: Microsoft custom event config value - {NotificationStore.NotificationMSCustomEventsEnabled}");
                    }
                    catch (Exception ex)
                    {
                        this.LogError($"{nameof(ConfigLoaded_eventHandler)}: Microsoft custom event config error {ex.Message}");
                    }
                }
            }
        }

        internal void SetCustomEventFlagFromConfig(JObject config)
        {
            var enableMsNotificationEvent = config[NotificationConstants.OMEN_TOAST_NOTIFICATION][NotificationConstants.MICROSOFT_CUSTOM_EVENT_ENABLED];
            // A missing key makes the JObject indexer return null, which is treated as false, so
            // custom events are disabled whenever the toast section omits this key.
            if (enableMsNotificationEvent == null)
            {
                enableMsNotificationEvent = false;
            }

            this.SetCustomEventFlag((bool)enableMsNotificationEvent);
        }
    }
}
