/*
 * Runs the background side of toast notifications: a repeating poll timer downloads notifications
 * into the local repository, and a show pass hands stored or reshow-eligible notifications to the
 * PriorityEngine. Toasts are built and raised in SendToast when a PriorityEngineEvent arrives.
 * Before anything is shown, lock state and focus assist can defer the pass to a retry timer, user
 * settings and the OS toast setting can block it, and a ScheduleAt time of day can postpone it to
 * a one-shot timer. Toast callbacks and a named pipe for shown events update each notification's
 * State bit flags, timestamps and reshow count in the repository and submit analytics. StartTimer
 * sets the interval that IsNotificationPollEligible compares against, and a named mutex keeps
 * concurrent polls from running together. Gallery image-count notifications are also created and
 * retitled here from templates.
 */
namespace IXVEVO.Omen.Features.Services.Notifications.Background
{
    using IXVEVO.Omen.Core.Common.Enums;
    using IXVEVO.Omen.Core.Common.Events;
    using IXVEVO.Omen.Core.Common.Events.Mediator;
    using IXVEVO.Omen.Core.Common.JSON;
    using IXVEVO.Omen.Core.Common.PipeUtility;
    using IXVEVO.Omen.Core.Common.Utilities;
    using IXVEVO.Omen.Core.Utilities;
    using IXVEVO.Omen.Features.Services.Notifications.Background.NotificationPriorityEngine;
    using IXVEVO.Omen.Features.Services.Notifications.Common;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Enums;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Models;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Repository;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Repository.Interfaces;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Utilities;
    using IXVEVO.Omen.Features.Services.Notifications.Common.Utility;
    using IXVEVO.UnifiedLogin.Utilities;
    using Microsoft.QueryStringDotNET;
    using Microsoft.Toolkit.Uwp.Notifications;
    using Newtonsoft.Json;
    using Notification = IXVEVO.Omen.Features.Services.Notifications.Common.Models.Notification;
    using System;
    using System.Collections.Generic;
    using global::Windows.Foundation;
    using global::Windows.UI.Notifications;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Timers;

    /// <summary>
    /// Holds the timers, the pending reshow list and the locks shared by the poll, show, schedule
    /// and callback paths. Each instance subscribes itself to PriorityEngineEvent and opens the
    /// shown-analytics pipe server when it is constructed.
    /// </summary>
    internal class NotificationBgHelper
    {
        private readonly IOCCCommonStore _commonStore;
        private readonly IMicrosoftStoreCustomEvent _microsoftStoreCustomEvent;

        /// <summary>
        /// Poll interval in seconds as last given to StartTimer. It stays 0 until then, which makes
        /// IsNotificationPollEligible accept any elapsed time since the last poll.
        /// </summary>
        private double _pollDurationSeconds;

        /// <summary>
        /// Repeating poll timer; StartTimer replaces it with a new instance each time rather than
        /// reusing it.
        /// </summary>
        internal System.Timers.Timer _updateTimer;
        /// <summary>
        /// Repeating retry timer used while the screen is locked or focus assist suppresses
        /// notifications.
        /// </summary>
        internal System.Timers.Timer _focusAssistTimer;

        private readonly INotificationRepositoryHelper _notificationRepositoryHelper;

        /// <summary>
        /// Marker searched for inside a toast's activation arguments to recognise the dismiss
        /// button.
        /// </summary>
        private static readonly string _toastArgDismiss = "Toast_DoNothingDismiss";

        /// <summary>
        /// Interval in seconds for focus-assist retries, taken from NotificationConstants.
        /// </summary>
        private readonly double _pollDurationFocusAssist = NotificationConstants.POLL_FREQUENCY_FOCUS_ASSIST_SEC;
        /// <summary>
        /// Per-instance lock, so only one show pass at a time reads and clears
        /// _reshowNotificationsList.
        /// </summary>
        private readonly object _lockSendToastNotification = new object();
        /// <summary>
        /// Static, so scheduled-send passes are serialized across every instance, not only within
        /// one.
        /// </summary>
        private static readonly object _scheduleLockobj = new object();

        private ToastNotificationAnalyticsRepository _toastNotificationAnalyticsRepository;
        private readonly EventBasedNotification _eventBasedNotification;
        private readonly PriorityEngine _priorityEngine;
        private readonly INotificationsBgUtility _notificationsBgUtility;
        private readonly INotificationUtilitiesWrapper _notificationUtilities;
        private readonly INotificationAnalyticsWrapper _notificationAnalytics;
        private readonly IToastNotificationAnalyticsRepositoryWrapper _toastNotificationAnalyticsRepositoryHelper;
        /// <summary>
        /// Reshow candidates waiting for the next show pass. Null means nothing is pending, and the
        /// show pass then uses all repository notifications instead.
        /// </summary>
        private List<Notification> _reshowNotificationsList;

        /// <summary>
        /// FriendlyId given to every gallery image-count notification built here.
        /// </summary>
        private readonly string _galleryNewWallpaperFriendlyId = "GalleryNewWallpaper";
        /// <summary>
        /// Maximum length of a toast tag derived from an ID: an ID "abc123def456" gives the tag
        /// "abc123de", and an ID shorter than eight characters is used whole.
        /// </summary>
        private const int TOAST_TAG_LENGTH = 8;

        /// <summary>
        /// Virtual, like the next property, so a derived class can replace the feature check.
        /// </summary>
        public virtual bool ShouldEnableWelcomeNotification => this._notificationUtilities.ShouldEnableWelcomeNotification();

        public virtual bool ShouldEnableUserNotification => FeatureToggle.Instance.ShouldEnableUserNotification();

        /// <summary>
        /// Created on first access with the argument false and reused afterwards.
        /// </summary>
        public virtual ToastNotificationAnalyticsRepository ToastNotificationAnalyticsRepository
        {
            get
            {
                if (this._toastNotificationAnalyticsRepository == null)
                {
                    this._toastNotificationAnalyticsRepository = new ToastNotificationAnalyticsRepository(false);
                }

                return this._toastNotificationAnalyticsRepository;
            }
        }

        /// <summary>
        /// Stores the collaborators, then starts the pipe server that feeds SubmitShownAnalytics
        /// and subscribes SendToastHandler. Toast requests and shown reports can therefore arrive
        /// as soon as construction finishes.
        /// </summary>
        public NotificationBgHelper(
            IOCCCommonStore commonStore,
            IMicrosoftStoreCustomEvent microsoftStoreCustomEvent,
            INotificationsBgUtility notificationsBgUtility,
            INotificationUtilitiesWrapper notificationUtilities,
            INotificationAnalyticsWrapper notificationAnalytics,
            INotificationRepositoryHelper notificationRepositoryHelper,
            IToastNotificationAnalyticsRepositoryWrapper toastNotificationAnalyticsRepositoryHelper,
            PriorityEngine priorityEngine)
        {
            this._commonStore = commonStore;
            this._microsoftStoreCustomEvent = microsoftStoreCustomEvent;
            this._notificationsBgUtility = notificationsBgUtility;
            this._notificationUtilities = notificationUtilities;
            this._notificationAnalytics = notificationAnalytics;
            this._notificationRepositoryHelper = notificationRepositoryHelper;
            this._toastNotificationAnalyticsRepositoryHelper = toastNotificationAnalyticsRepositoryHelper;
            this._priorityEngine = priorityEngine;

            // Open Pipe server to update shown Analytics
            new SecurePipeServerV2("IXVEVO.Omen.Background.SubmitShownAnalytics", SubmitShownAnalytics, false, 3).StartServer();

            _eventBasedNotification = new EventBasedNotification();
            // Each PriorityEngineEvent carries a notification, the user-notification flag and an
            // app id, which SendToastHandler unpacks into SendToast.
            EventAggregator.GetEvent<PriorityEngineEvent>().Subscribe(SendToastHandler);
        }

        /// <summary>
        /// Pipe callback for a toast that was actually displayed; msg must be the notification's
        /// remote id string. A bad cast or a failed lookup throws inside the try block, is only
        /// logged, and leaves the repository unchanged.
        /// </summary>
        internal void SubmitShownAnalytics(object msg)
        {
            try
            {
                string remoteId = (string)msg;
                Notification notificationObj = this._notificationRepositoryHelper.GetById(remoteId);
                // ORs in the Shown bit without clearing other flags, and restamps ToastTimeStamp,
                // which later reshow checks measure from.
                notificationObj.State |= (int)NotificationSF.Shown;
                notificationObj.ToastTimeStamp = DateTime.UtcNow.Ticks;
                // Analytics are submitted before ReshowCount is incremented, so they see the count
                // from before this showing.
                SubmitNotificationShownAnalytics(notificationObj);
                // Counts showings. GetEligibleReshowNotifications compares it with RepeatCount,
                // and HandleReshowBlock treats any value above 0 as a reshow.
                notificationObj.ReshowCount++;
                LogInfo("SubmitShownAnalytics SHOWN_AS_TOAST : " + notificationObj.ID);
                UpdateShownTimeStamp(notificationObj);
                this._toastNotificationAnalyticsRepositoryHelper.UpdateToastShownAnalytics(notificationObj.ID, notificationObj.ToastTimeStamp);
                // Persists the flag, timestamp and count changes together; nothing is stored if an
                // earlier step threw.
                this._notificationRepositoryHelper.InsertOrUpdate(notificationObj);
            }
            catch (Exception ex)
            {
                LogError("SubmitShownAnalytics Error in submitting shown analytics : " + ex.Message);
            }
        }

        /// <summary>
        /// The last argument is true only when the notification has a non-empty RequesterClientId.
        /// </summary>
        internal void SubmitNotificationShownAnalytics(Notification notificationObj)
        {
            this._notificationAnalytics.SubmitShownAnalytics(notificationObj, this._microsoftStoreCustomEvent, !string.IsNullOrEmpty(notificationObj.RequesterClientId));
        }

        public string ProductNumber => this._notificationUtilities.ProductNumber;

        /// <summary>
        /// Filters stored reshow candidates down to those still allowed to repeat and whose last
        /// toast is old enough. Returns null, not an empty list, when the input is empty, and an
        /// empty list when nothing qualifies; ReshowNotification handles both through ?.Count. The
        /// input list itself must not be null.
        /// </summary>
        public List<Notification> GetEligibleReshowNotifications(List<Notification> notificationsList)
        {
            OMENEventSource.Log.Info("Inside GetEligibleReshowNotifications.");
            List<Notification> eligibleNotifications = null;

            if (notificationsList.Count > 0)
            {
                eligibleNotifications = new List<Notification>();

                foreach (var notification in notificationsList)
                {
                    // RepeatCount -1 lifts the cap. Otherwise a notification shown 2 times with
                    // RepeatCount 3 still qualifies, and one shown 3 times does not.
                    if (notification.RepeatCount == -1 || notification.ReshowCount < notification.RepeatCount)
                    {
                        long reshowTimeDuration = GetReshowTimeDuration(notification.ForceReshow, notification.ReShowTimeDuration);

                        // Notifications with every AnalyticsRequired bit set are skipped unless
                        // ForceReshow is true.
                        if (((notification.State & (int)NotificationSF.AnalyticsRequired) != (int)NotificationSF.AnalyticsRequired) || notification.ForceReshow)
                        {
                            // Example: with a duration of 3600 seconds, a notification last
                            // toasted 2 hours ago is older than the cutoff and qualifies, while
                            // one toasted 30 minutes ago does not. A ToastTimeStamp of
                            // DateTime.MinValue ticks always qualifies.
                            var toastTimeStamp = DateTime.UtcNow.AddSeconds(-reshowTimeDuration);

                            if (notification.ToastTimeStamp < toastTimeStamp.Ticks)
                            {
                                eligibleNotifications.Add(notification);
                            }
                        }
                    }
                }
            }

            return eligibleNotifications;
        }

        /// <summary>
        /// Chooses the wait between showings in seconds. Forced reshows wait at least
        /// DEFAULT_SEVEN_DAY_RESHOW_DURATION_SEC and keep the stored value only when it is longer.
        /// Other reshows keep the stored value when it is positive and fall back to
        /// DEFAULT_RESHOW_DURATION_SEC when it is 0 or negative, so a non-forced 3600 stays 3600.
        /// </summary>
        public long GetReshowTimeDuration(bool isForceReshow, long reShowTimeDuration)
        {
            if (isForceReshow)
            {
                if (reShowTimeDuration > NotificationConstants.DEFAULT_SEVEN_DAY_RESHOW_DURATION_SEC)
                {
                    return reShowTimeDuration;
                }

                return NotificationConstants.DEFAULT_SEVEN_DAY_RESHOW_DURATION_SEC;
            }
            else
            {
                if (reShowTimeDuration > NotificationConstants.ZERO)
                {
                    return reShowTimeDuration;
                }

                return NotificationConstants.DEFAULT_RESHOW_DURATION_SEC;
            }
        }

        /// <summary>
        /// Loads reshow candidates, keeps the eligible ones in _reshowNotificationsList and starts
        /// a show pass only when at least one qualifies. That pass may still be deferred by the
        /// lock-screen or focus-assist checks.
        /// </summary>
        public void ReshowNotification()
        {
            OMENEventSource.Log.Info("Inside ReshowNotification.");
            List<Notification> notificationList = GetReshowNotifications();
            this._reshowNotificationsList = GetEligibleReshowNotifications(notificationList);

            if (this._reshowNotificationsList?.Count > 0)
            {
                ShowNotificationBasedOnFocusAssistState();
            }
        }

        /// <summary>
        /// Refreshes an existing Notification from a server payload. A missing expiry becomes now
        /// plus 7 days in Unix seconds, and missing ToastTag and FriendlyId are derived from the
        /// ID. State resets to NotShown and the payload is stored as JSON in Content.
        /// ToastTimeStamp becomes now, so reshow timing restarts from this update, while
        /// ReshowCount and ReShowTimeDuration are left as they were.
        /// </summary>
        internal void UpdateSingleNotificationReceivedFromServer(OmenNotification omenNotification, Notification notificationObj)
        {
            LogInfo("Calling UpdateSingleNotificationReceivedFromServer to update notification " + notificationObj.ID);
            if (omenNotification.ExpiryTimeStamp == 0)
            {
                omenNotification.ExpiryTimeStamp = new DateTimeOffset(DateTime.UtcNow.AddDays(7)).ToUnixTimeSeconds();
            }
            if (String.IsNullOrEmpty(omenNotification.ToastTag))
            {
                // The payload itself is changed here, so the JSON written to Content below carries
                // the derived tag and FriendlyId.
                omenNotification.ToastTag = omenNotification.Id.Substring(0, Math.Min(omenNotification.Id.Length, TOAST_TAG_LENGTH));
            }

            if (String.IsNullOrEmpty(omenNotification.FriendlyId))
            {
                omenNotification.FriendlyId = omenNotification.ToastTag;
            }

            notificationObj.ID = omenNotification.Id;
            notificationObj.ToastTag = omenNotification.ToastTag;
            notificationObj.State = (int)NotificationSF.NotShown;
            notificationObj.Content = JsonConvert.SerializeObject(omenNotification);
            notificationObj.ContentRefreshTimeStamp = DateTime.UtcNow.Ticks;
            notificationObj.ExpiryTimeStamp = omenNotification.ExpiryTimeStamp;
            notificationObj.ToastTimeStamp = DateTime.UtcNow.Ticks;
            notificationObj.FriendlyId = omenNotification.FriendlyId;
            notificationObj.ScheduleAt = omenNotification.ScheduleAt;
            notificationObj.NotificationSubType = omenNotification.NotificationSubType;
            notificationObj.ShowAfterDays = omenNotification.ShowAfterDays;
            notificationObj.RepeatCount = omenNotification.RepeatCount;
            notificationObj.Priority = omenNotification.Priority;
        }

        /// <summary>
        /// Poll entry point. Only a caller that creates the named mutex queries the server and runs
        /// a show pass, and only when IsNotificationPollEligible allows it. Analytics submission
        /// and expired-entry cleanup run afterwards whether the poll ran, was skipped or failed.
        /// Always returns true; errors are only logged.
        /// </summary>
        public async Task<bool> SendToastNotification()
        {
            try
            {
                // wasRequestedNewOwnership is false when a mutex with this name already exists;
                // this caller then owns nothing and skips the poll instead of waiting.
                using (Mutex mutex = new Mutex(true, NotificationConstants.NOTIFICATION_MUTEX_GUID, out bool wasRequestedNewOwnership))
                {
                    if (wasRequestedNewOwnership)
                    {
                        LogInfo($"SendToastNotification: NotificationMutex Owned with id: {NotificationConstants.NOTIFICATION_MUTEX_GUID}");
                        if (IsNotificationPollEligible())
                        {
                            // Blocks on the download so the show pass below sees the newly stored
                            // notifications. Because the method body has no await, the whole call
                            // completes synchronously on the calling thread.
                            QueryNotificationServer().GetAwaiter().GetResult();
                            ShowNotificationBasedOnFocusAssistState();
                        }

                        LogInfo($"SendToastNotification: NotificationMutex Released with id: {NotificationConstants.NOTIFICATION_MUTEX_GUID}");
                        // Reached only on the success path; an exception jumps to the catch below
                        // without running this line.
                        mutex.ReleaseMutex();
                    }
                    else
                    {
                        LogInfo($"SendToastNotification: Another thread already owns the mutex with id: {NotificationConstants.NOTIFICATION_MUTEX_GUID}");
                    }
                }
            }
            catch (Exception e)
            {
                LogError("SendToastNotification: " + e.Message);
            }

            // Runs after the mutex block, so it happens on every call, including when another
            // holder caused the poll to be skipped.
            try
            {
                SubmitAnalytics();
                CleanExpired();
            }
            catch (Exception e)
            {
                LogError("SendToastNotification: " + e.Message);
            }

            return true;
        }

        /// <summary>
        /// Entry to every show pass. When blocking in fullscreen mode is enabled, lock state and
        /// focus assist decide between showing now and starting the retry timer; otherwise
        /// notifications are shown at once.
        /// </summary>
        internal void ShowNotificationBasedOnFocusAssistState()
        {
            if (NotificationStore.NotificationBlockInFullscreenModeEnabled)
            {
                HandleFocusAssistTimerAndNotificationShow();
            }
            else
            {
                LogInfo("SendToastNotification: Calling ShowNotificationsFromRepository() directly as NotificationBlockInFullscreenModeEnabled value is False");
                ShowNotificationsFromRepository();
            }
        }

        /// <summary>
        /// A locked screen always defers. FocusAssistResult.Off and any state not named in the
        /// switch show immediately, while PriorityOnly and AlarmsOnly defer to the focus-assist
        /// timer, whose ticks call this method again.
        /// </summary>
        private void HandleFocusAssistTimerAndNotificationShow()
        {
            var isWindowLocked = this._notificationUtilities.DetectIfWindowIsLocked();
            var focusAssistState = this._notificationUtilities.DetectFocusAssistState();
            LogInfo("HandleFocusAssistTimerAndNotificationShow: State of isWindowLocked: " + isWindowLocked.ToString());
            LogInfo("HandleFocusAssistTimerAndNotificationShow: State of FocusAssistResult: " + focusAssistState.ToString());

            if (isWindowLocked)
            {
                StartFocusAssistTimer();
                return;
            }

            switch (focusAssistState)
            {
                case FocusAssistResult.Off:
                    ShowNotificationsFromRepository();
                    break;

                case FocusAssistResult.PriorityOnly:
                case FocusAssistResult.AlarmsOnly:
                    StartFocusAssistTimer();
                    break;

                default:
                    ShowNotificationsFromRepository();
                    break;
            }
        }

        /// <summary>
        /// Sets the poll interval and creates a fresh repeating poll timer. A running timer is
        /// first stopped, detached and disposed, so only one poll timer drives PollTimeElapsed.
        /// Example: StartTimer(3600) fires every 3,600,000 ms.
        /// </summary>
        public void StartTimer(double pollDurationSeconds)
        {
            this._pollDurationSeconds = pollDurationSeconds;
            if (this._updateTimer == null)
            {
                StartNewTimerInstance(this._pollDurationSeconds);
                LogInfo("StartTimer: StartNewTimerInstance ");
            }
            else
            {
                StopTimer();
                LogInfo("StartTimer: StopTimerInstance ");
                StartNewTimerInstance(this._pollDurationSeconds);
                LogInfo("StartTimer: Restart Timer ");
            }

            // AutoReset true makes the timer fire every interval instead of once.
            this._updateTimer.AutoReset = true;
            this._updateTimer.Enabled = true;
            this._updateTimer.Start();
        }

        /// <summary>
        /// Starts or restarts the focus-assist retry timer, but only when some stored notification
        /// matches the Created state flag. With none, it returns at once and leaves any existing
        /// timer as it is.
        /// </summary>
        public void StartFocusAssistTimer()
        {
            var notificationList = this._notificationRepositoryHelper.GetNotificationsByStateFlags(NotificationSF.Created);
            if (notificationList.Count == 0)
            {
                return;
            }

            if (this._focusAssistTimer == null)
            {
                StartNewFocusAssistTimerInstance(this._pollDurationFocusAssist);
                LogInfo("StartFocusAssistTimer: StartNewTimerInstance ");
            }
            else
            {
                StopFocusAssistTimer();
                LogInfo("StartFocusAssistTimer: StopFocusAssistTimer ");
                StartNewFocusAssistTimerInstance(this._pollDurationFocusAssist);
                LogInfo("StartFocusAssistTimer: Restart focus assist Timer ");
            }

            this._focusAssistTimer.AutoReset = true;
            this._focusAssistTimer.Enabled = true;
            this._focusAssistTimer.Start();
        }

        /// <summary>
        /// Virtual, like LogInfo, so a derived class can redirect logging.
        /// </summary>
        internal virtual void LogError(string msg)
        {
            OMENEventSource.Log.Error(msg);
        }

        internal virtual void LogInfo(string msg)
        {
            OMENEventSource.Log.Info(msg);
        }

        /// <summary>
        /// Under the lock, consumes the pending reshow list once and clears it. With no pending
        /// list, it hands every notification from GetNotifications to ProcessNotificationList.
        /// </summary>
        private void ShowNotificationsFromRepository()
        {
            lock (this._lockSendToastNotification)
            {
                if (this._reshowNotificationsList != null)
                {
                    ProcessNotificationList(this._reshowNotificationsList);
                    this._reshowNotificationsList = null;
                }
                else
                {
                    ProcessNotificationList(GetNotifications());
                }

                LogInfo("ShowNotificationsFromRepository: Finish SendToastNotificationList");
            }
        }

        /// <summary>
        /// Downloads notifications for this product number and device type, keeps only those
        /// IsNotificationEligibleToShow accepts, normalizes them into repository Notification
        /// records and stores them. Receive analytics are sent for the batch only when the
        /// repository reports a successful insert or update.
        /// </summary>
        internal virtual async Task QueryNotificationServer()
        {
            LogInfo("QueryNotificationServer Sending Query to Server...");
            var (notifications, statusCode) = await this._notificationUtilities.DownloadToastNotificationAsync(this.ProductNumber, this._notificationUtilities.DeviceType, true);
            LogInfo("QueryNotificationServer Query response received from Server...");
            if (notifications != null)
            {
                LogInfo($"{nameof(QueryNotificationServer)} notifications count: {notifications.Count}");
                // The Where runs before the Select, so notifications already shown or scheduled
                // locally are never overwritten by a re-sent copy.
                List<Notification> notificationsList = notifications.Where(on => IsNotificationEligibleToShow(on)).Select(on =>
                {
                    // A missing expiry becomes now plus 7 days in Unix seconds.
                    if (on.ExpiryTimeStamp == 0)
                    {
                        on.ExpiryTimeStamp = new DateTimeOffset(DateTime.UtcNow.AddDays(7)).ToUnixTimeSeconds();
                    }

                    if (String.IsNullOrEmpty(on.ToastTag))
                    {
                        // A missing tag becomes the first TOAST_TAG_LENGTH characters of the ID,
                        // or the whole ID if shorter; FriendlyId then falls back to that tag.
                        on.ToastTag = on.Id.Substring(0, Math.Min(on.Id.Length, TOAST_TAG_LENGTH));
                    }

                    if (String.IsNullOrEmpty(on.FriendlyId))
                    {
                        on.FriendlyId = on.ToastTag;
                    }

                    Notification notificationObj = this._notificationUtilities.GetNotificationObject(on);
                    notificationObj.State = (int)NotificationSF.NotShown;
                    notificationObj.Content = JsonConvert.SerializeObject(on);
                    notificationObj.ContentRefreshTimeStamp = DateTime.UtcNow.Ticks;
                    // DateTime.MinValue ticks places the record before any reshow cutoff, and
                    // ReshowCount starts at 0, so a fresh copy counts as never shown.
                    notificationObj.ToastTimeStamp = DateTime.MinValue.Ticks;
                    notificationObj.ReshowCount = NotificationConstants.ZERO;
                    notificationObj.ReShowTimeDuration = on.ReShowTimeDuration;
                    notificationObj.MainCategory = 0;

                    return notificationObj;
                }).ToList();

                if (this._notificationRepositoryHelper.InsertOrUpdate(notificationsList))
                {
                    foreach (var notificationObj in notificationsList)
                    {
                        this._notificationAnalytics.SubmitReceiveAnalytics(notificationObj);
                    }
                }
            }

            LogInfo($"{nameof(QueryNotificationServer)} Status code: {statusCode}");
            // The last-poll timestamp advances for any status below Constants.HTTPSTATUSCODE_400,
            // even when no notifications came back. Error statuses leave it unchanged, so the next
            // tick still counts the full time since the last good poll.
            if (statusCode < Constants.HTTPSTATUSCODE_400)
            {
                UpdateLastNotificationPollTimeStamp();
            }
        }

        /// <summary>
        /// Reports whether toasts are enabled at the OS level; SendToast uses it to choose between
        /// sending and HandleBlockState.
        /// </summary>
        internal bool CheckNotificationsEnabled()
        {
            return this._notificationUtilities.IsToastNotificationEnabled();
        }

        /// <summary>
        /// reshowBlocked is passed as true only from HandleReshowBlock.
        /// </summary>
        internal virtual void SubmitMSAnalytics(Notification notificationObj, bool reshowBlocked = false)
        {
            this._notificationAnalytics.SubmitAnalytics(notificationObj, this._microsoftStoreCustomEvent, reshowBlocked);
        }

        internal virtual List<Notification> GetReshowNotifications()
        {
            return this._notificationRepositoryHelper.GetReshowToastNotifications();
        }

        /// <summary>
        /// Creates or refreshes the gallery image-count notification. With none stored, a new one
        /// is built only if the wallpaper timestamp check passes; an existing one just gets a new
        /// ActiveFromTimestamp. The title is then rewritten from the template or fallback text and
        /// saved, and a badge update is sent for new notifications only. When none is stored and
        /// the check fails, nothing is saved or sent. Example: newCount 150 puts "99+" in the text.
        /// </summary>
        internal void CreateNewlyAddedImageCountNotification(int newCount)
        {
            bool isNewNotification = false;
            string notificationContent = "{{notificationCount}} images have been added to the OMEN Gallery. Go see what's new!".Replace("{{notificationCount}}", GetCountValue(newCount));
            string notificationCategory = "GALLERY";
            string notificationSubCategory = "GALLERY_NEW_IMAGE_COUNT";
            LogInfo("Request to fetch: notification and notification template for category: " + notificationCategory + " and subcategory: " + notificationSubCategory + ".");
            Notification notification = this._notificationRepositoryHelper.GetLatestNotificationBySubCategory(notificationSubCategory, notificationCategory);
            NotificationTemplate notificationTemplate = GetNotificationsTemplate(notificationCategory, notificationSubCategory);

            // A new notification needs both no stored one and a valid wallpaper timestamp.
            // Building one resets that timestamp through CreateNewWallpaperNotification, which
            // holds back the next creation.
            if (notification == null && CheckNewlyAddedWallpaperTimestampKeyValid())
            {
                isNewNotification = true;
                notification = new Notification
                {
                    ID = Guid.NewGuid().ToString()
                };
                CreateNewWallpaperNotification(notification, notificationTemplate, notificationContent, newCount);
            }
            else if (notification != null)
            {
                notification.ActiveFromTimestamp = DateTimeOffset.Now.ToUnixTimeSeconds();
            }
            // Does nothing for a null notification, which covers the case where none was stored
            // and no new one was allowed.
            UpdateNotificationWithTemplateAndInsert(notification, notificationTemplate, notificationContent, newCount);
            SendEventToUpdateBadgeCount(isNewNotification, notification);

            LogInfo("CreateNewlyAddedImageCountNotification: unseenNotificationCount complete ");
        }

        /// <summary>
        /// Rewrites the title in both the record and its JSON Content so the two stay consistent.
        /// The template title with {{notificationCount}} replaced is used only when a template
        /// exists and UseMessageTemplate is set; otherwise the ready-made notificationContent text
        /// is used. Content must hold valid OmenNotification JSON.
        /// </summary>
        internal void UpdateNotificationWithTemplateAndInsert(Notification notification, NotificationTemplate notificationTemplate, string notificationContent, int newCount)
        {
            if (notification != null)
            {
                OmenNotification omenNotification = JsonConvert.DeserializeObject<OmenNotification>(notification.Content);
                if (notificationTemplate != null && notification.UseMessageTemplate)
                {
                    notification.Title = notificationTemplate.Title.Replace("{{notificationCount}}", GetCountValue(newCount));
                    omenNotification.Title = notificationTemplate.Title.Replace("{{notificationCount}}", GetCountValue(newCount));
                }
                else
                {
                    notification.Title = notificationContent;
                    omenNotification.Title = notificationContent;
                }
                notification.Content = JsonConvert.SerializeObject(omenNotification);

                this._notificationRepositoryHelper.InsertOrUpdate(notification);
            }
        }

        /// <summary>
        /// Only a newly created notification is sent, as a one-item list, to the badge-update pipe;
        /// the send is not awaited.
        /// </summary>
        internal void SendEventToUpdateBadgeCount(bool isNewNotification, Notification notification)
        {
            if (isNewNotification)
            {
                var notificationList = new List<Notification>() { notification };
                var notificationBadgeCountPipeClient = new SecurePipeClient("IXVEVO.Omen.Background.NotificationBadgeUpdate");
                notificationBadgeCountPipeClient.SendMsgAsync(notificationList);
            }
        }

        /// <summary>
        /// Caps the displayed count: 99 gives "99" and 100 gives "99+". Zero and negative values
        /// are returned as their own digits.
        /// </summary>
        internal string GetCountValue(int newCount)
        {
            if (newCount <= 99)
            {
                return newCount.ToString();
            }

            return "99+";
        }

        /// <summary>
        /// Fills a fresh Notification for the gallery image count. It stamps
        /// NewlyAddedWallpaperTimestampKey with now, builds an OmenNotification that expires after
        /// 3 days and targets the gallery home page, copies it in through
        /// ConvertOmenNotificationToNotification, and then sets the fields that conversion does not
        /// cover.
        /// </summary>
        internal void CreateNewWallpaperNotification(
            Notification notification,
            NotificationTemplate notificationTemplate,
            string notificationContent, int newCount)
        {
            // This stamp starts the window that CheckNewlyAddedWallpaperTimestampKeyValid waits
            // out before another new notification can be created.
            NotificationConfigAccess.NewlyAddedWallpaperTimestampKey = DateTimeOffset.Now.ToUnixTimeSeconds();

            OmenNotification omenNotification = new OmenNotification
            {
                ActiveFromTimestamp = DateTimeOffset.Now.ToUnixTimeSeconds(),
                Category = "GALLERY",
                SubCategory = "GALLERY_NEW_IMAGE_COUNT",
                ExpiryTimeStamp = DateTimeOffset.Now.AddDays(3).ToUnixTimeSeconds(),
                Id = notification.ID,
                NotificationType = NotificationType.InAppAndSysTray,
                Message = null,
                Title = notificationTemplate == null ? notificationContent : notificationTemplate.Title.Replace("{{notificationCount}}", GetCountValue(newCount)),
                FriendlyId = _galleryNewWallpaperFriendlyId,
                AppLogoImageUrl = GetAppLogoUrl(),
                PromotedPage = "GALLERY",
                PromotedPageSecondLevel = "GALLERY_HOME"
            };
            ConvertOmenNotificationToNotification(omenNotification, notification);
            notification.Level = "INFO";
            notification.ClientVisibility = true;
            notification.CreatedAt = DateTimeOffset.Now.ToUnixTimeSeconds();
            notification.Url = "Logo";
            // UseMessageTemplate true lets UpdateNotificationWithTemplateAndInsert choose the
            // template title on later count updates.
            notification.UseMessageTemplate = true;
        }

        /// <summary>
        /// Chooses the logo address by server stack: the production address only when CurrentStack
        /// is prod, and the other address for every other stack.
        /// </summary>
        internal string GetAppLogoUrl()
        {
            if (this._commonStore.CurrentStack != ServerStack.prod)
            {
                return "https://itg-cms.example/notification/App_Logo.png";
            }

            return "https://cms.example/notification/App_Logo.png";
        }

        /// <summary>
        /// Valid when the key was never set (0) or when IsTwentyFourHoursPassed accepts the stored
        /// Unix-seconds value.
        /// </summary>
        internal bool CheckNewlyAddedWallpaperTimestampKeyValid()
        {
            return NotificationConfigAccess.NewlyAddedWallpaperTimestampKey == 0
                || this._notificationUtilities.IsTwentyFourHoursPassed(NotificationConfigAccess.NewlyAddedWallpaperTimestampKey);
        }

        /// <summary>
        /// Copies an OmenNotification into a Notification with the same tag and FriendlyId defaults
        /// as the server path, except that a missing expiry becomes now plus 3 days. State resets
        /// to NotShown, Content receives the JSON, and ToastTimeStamp is now. AppLogoImageUrl is
        /// stored in Url.
        /// </summary>
        internal void ConvertOmenNotificationToNotification(OmenNotification omenNotification, Notification notificationObj)
        {
            LogInfo("Calling UpdateSingleNotificationReceivedFromServer to update notification " + notificationObj.ID);
            if (omenNotification.ExpiryTimeStamp == 0)
            {
                omenNotification.ExpiryTimeStamp = new DateTimeOffset(DateTime.UtcNow.AddDays(3)).ToUnixTimeSeconds();
            }
            if (String.IsNullOrEmpty(omenNotification.ToastTag))
            {
                omenNotification.ToastTag = omenNotification.Id.Substring(0, Math.Min(omenNotification.Id.Length, TOAST_TAG_LENGTH));
            }

            if (String.IsNullOrEmpty(omenNotification.FriendlyId))
            {
                omenNotification.FriendlyId = omenNotification.ToastTag;
            }

            notificationObj.ActiveFromTimestamp = omenNotification.ActiveFromTimestamp;
            notificationObj.Category = omenNotification.Category;
            notificationObj.SubCategory = omenNotification.SubCategory;
            notificationObj.NotificationType = omenNotification.NotificationType.ToString();
            notificationObj.Message = omenNotification.Message;
            notificationObj.Title = omenNotification.Title;
            notificationObj.Url = omenNotification.AppLogoImageUrl;
            notificationObj.PromotedPage = omenNotification.PromotedPage;
            notificationObj.PromotedPageSecondLevel = omenNotification.PromotedPageSecondLevel;
            notificationObj.ID = omenNotification.Id;
            notificationObj.ToastTag = omenNotification.ToastTag;
            notificationObj.State = (int)NotificationSF.NotShown;
            notificationObj.Content = JsonConvert.SerializeObject(omenNotification);
            notificationObj.ContentRefreshTimeStamp = DateTime.UtcNow.Ticks;
            notificationObj.ExpiryTimeStamp = omenNotification.ExpiryTimeStamp;
            notificationObj.ToastTimeStamp = DateTime.UtcNow.Ticks;
            notificationObj.FriendlyId = omenNotification.FriendlyId;
            notificationObj.RepeatCount = omenNotification.RepeatCount;
            notificationObj.Priority = omenNotification.Priority;
        }

        /// <summary>
        /// Reads the template from the repository. On a miss with a non-empty category, it asks the
        /// server for templates and reads the repository once more, returning null if the template
        /// is still absent.
        /// </summary>
        internal NotificationTemplate GetNotificationsTemplate(string category, string subCategory)
        {
            NotificationTemplate notificationTemplateResult = this._notificationRepositoryHelper.GetNotificationTemplateFromRepo(category, subCategory);

            if (notificationTemplateResult == null && !string.IsNullOrEmpty(category))
            {
                this._notificationUtilities.GetNotificationTemplateFromServer();
                notificationTemplateResult = this._notificationRepositoryHelper.GetNotificationTemplateFromRepo(category, subCategory);
            }

            return notificationTemplateResult;
        }

        /// <summary>
        /// Requests templates from the server without reading any result back.
        /// </summary>
        internal void GetNotificationTemplate()
        {
            this._notificationUtilities.GetNotificationTemplateFromServer();
        }

        /// <summary>
        /// Maps an enum value to a type constant; every value not named in the switch gives IN_APP.
        /// </summary>
        internal string GetNotificationType(NotificationType notificationType)
        {
            switch (notificationType)
            {
                case NotificationType.ToastAndInApp:
                    return NotificationConstants.TOAST;

                case NotificationType.InAppAndSysTray:
                    return NotificationConstants.TOAST_AND_IN_APP;

                default:
                    return NotificationConstants.IN_APP;
            }
        }

        internal virtual List<Notification> GetNotifications()
        {
            return this._notificationRepositoryHelper.GetNotificationsFromRepo();
        }

        /// <summary>
        /// Passes a batch to the PriorityEngine for prioritizing; this method never calls SendToast
        /// itself.
        /// </summary>
        private void ProcessNotificationList(List<Notification> notifications)
        {
            LogInfo("Inside ProcessNotificationList");

            if (ShouldEnableWelcomeNotification)
            {
                List<String> welcomeNotificationIdList = new List<String>();
                foreach (Notification notification in notifications)
                {
                    DateTime contentRefreshTimeStamp = new DateTime(notification.ContentRefreshTimeStamp);
                    double timespanSinceContentRefresh = DateTime.UtcNow.Subtract(contentRefreshTimeStamp).TotalSeconds;
                    if (NotificationConfigAccess.GetNotificationContentRefreshDuration() < timespanSinceContentRefresh)
                    {
                        welcomeNotificationIdList.Add(notification.ID);
                    }
                }
            }

            // The null-conditional call skips the send when no PriorityEngine was supplied.
            this._priorityEngine?.SendPriorityNotification(notifications);
        }

        /// <summary>
        /// Unpacks the event tuple: Item1 is the notification, Item2 the user-notification flag,
        /// Item3 the app id.
        /// </summary>
        private void SendToastHandler(Tuple<Notification, bool, string> notificationTuple)
        {
            SendToast(notificationTuple.Item1, notificationTuple.Item2, notificationTuple.Item3);
        }

        /// <summary>
        /// Sends one toast or records why it was blocked. User notifications are first rebuilt by
        /// UpdateNotificationMetadata, and a category turned off in the user's settings returns
        /// silently. When OS toasts are disabled, the notification goes to HandleBlockState. Any
        /// exception is logged and swallowed, so one bad notification does not break the caller.
        /// </summary>
        public void SendToast(Notification notificationObj, bool isUserNotification = false, string appId = null)
        {
            try
            {
                //Update the common notification object information to notificationObj object.
                if (isUserNotification)
                {
                    // Replaces the reference with a new copy, so the changes below land on the
                    // copy. Only the missing ToastTag and FriendlyId are filled in on the caller's
                    // object.
                    notificationObj = UpdateNotificationMetadata(notificationObj);
                }

                if (!CheckNotificationSettingsEnabled(notificationObj))
                {
                    return;
                }

                if (CheckNotificationsEnabled())
                {
                    SendEligibleToastNotification(notificationObj, isUserNotification, appId);
                }
                else
                {
                    HandleBlockState(notificationObj);
                }
            }
            catch (Exception e)
            {
                LogError("SendToast error in Send Toast: " + e.Message);
            }
        }

        /// <summary>
        /// Records a block. A notification with ReshowCount above 0 is marked blocked by
        /// HandleReshowBlock with reshow analytics; that sets the mask, so the general branch below
        /// is skipped. Any other notification not yet blocked gets the mask, a timestamp and
        /// ordinary blocked analytics. Either way, the toast analytics repository then records the
        /// app-only or all-apps block time.
        /// </summary>
        internal void HandleBlockState(Notification notificationObj)
        {
            HandleReshowBlock(notificationObj);
            // Checks that every bit of BlockedSFMask is set, so blocked analytics are submitted at
            // most once per notification.
            if ((notificationObj.State & (int)NotificationSF.BlockedSFMask) != (int)NotificationSF.BlockedSFMask)
            {
                notificationObj.State |= (int)NotificationSF.BlockedSFMask;
                notificationObj.ToastTimeStamp = DateTime.UtcNow.Ticks;
                SubmitMSAnalytics(notificationObj);
                LogInfo("HandleBlockState Submitting Blocked Analytics : " + notificationObj.ID);
                this._notificationRepositoryHelper.InsertOrUpdate(notificationObj);
            }

            NotificationSettingState state = NotificationBlockedSetting();
            if (state == NotificationSettingState.BLOCKEDFORAPPS)
            {
                this._toastNotificationAnalyticsRepositoryHelper.UpdateToastBlockForOGHAnalytics(notificationObj.ID, DateTime.UtcNow.Ticks);
            }
            else if (state == NotificationSettingState.BLOCKEDFORALL)
            {
                this._toastNotificationAnalyticsRepositoryHelper.UpdateToastBlockForAllAnalytics(notificationObj.ID, DateTime.UtcNow.Ticks);
            }
        }

        internal virtual NotificationSettingState NotificationBlockedSetting()
        {
            return this._notificationUtilities.DetectNotificationBlockedSetting();
        }

        /// <summary>
        /// Deserializes Content for display data, then either shows now or schedules. A ScheduleAt
        /// later today gives a positive duration: the Scheduled flag is set, ToastTimeStamp becomes
        /// the target time in UTC and a one-shot timer starts. Otherwise the toast is built and
        /// shown. Both branches end by saving the record.
        /// </summary>
        internal void SendEligibleToastNotification(Notification notificationObj, bool isUserNotification, string appId)
        {
            OmenNotification notification = JsonConvert.DeserializeObject<OmenNotification>(notificationObj.Content);
            double scheduleDuration = GetScheduleDuration(notification.ScheduleAt, out DateTime toastTime);
            LogInfo($"{nameof(SendEligibleToastNotification)} scheduleDuration in sec: {scheduleDuration}");
            if (scheduleDuration <= 0)
            {
                ToastTag tag = GetToastTag(notificationObj, isUserNotification);
                string imagePath = GetImagePath(notificationObj, isUserNotification, notification);
                var pageMapper = new PromotedPageMapper();

                // User notifications take promoted pages from the Notification record, and others
                // take them from the deserialized Content.
                string launchString = isUserNotification ? GetLaunchString("appLaunch", notification.Id, pageMapper.GetClientSidePromotedPage(notificationObj.PromotedPage), pageMapper.GetClientSidePromotedPageSecondLevel(notificationObj.PromotedPageSecondLevel), appId)
                                    : GetLaunchString("appLaunch", notification.Id, pageMapper.GetClientSidePromotedPage(notification.PromotedPage), pageMapper.GetClientSidePromotedPageSecondLevel(notification.PromotedPageSecondLevel), appId);

                LogInfo("SendEligibleToastNotification Selected ToastTag: toastTag imagePath: " + imagePath);

                ToastButton[] toastButtons = GetToastButtons(notification, launchString, appId);
                var toastScenario = GetToastScenario(notificationObj);
                ShowToast(notification, imagePath, tag, toastButtons, notificationObj.ToastTag, launchString, toastScenario);
            }
            else
            {
                // The Scheduled flag also makes IsNotificationEligibleToShow reject later server
                // copies of this notification.
                notificationObj.State |= (int)NotificationSF.Scheduled;
                notificationObj.ToastTimeStamp = toastTime.Ticks;
                StartScheduleTimer(scheduleDuration);
                LogInfo("SendEligibleToastNotification SCHEDULED_AS_TOAST : " + notificationObj.ID);
            }

            this._notificationRepositoryHelper.InsertOrUpdate(notificationObj);
        }

        /// <summary>
        /// Virtual so a derived class can intercept display. The three callbacks passed here handle
        /// activation, dismissal and failure of the toast.
        /// </summary>
        internal virtual void ShowToast(OmenNotification notification, string imagePath, ToastTag tag, ToastButton[] toastButtons, string toastTag, string launchString, ToastScenario toastScenario)
        {
            LogInfo("About to call SendToast");
            _notificationUtilities.SendToast(notification.Title,
                                                    notification.Message,
                                                    imagePath,
                                                    tag,
                                                    toastButtons,
                                                    ToastActivatedCallBack,
                                                    ToastDismissedCallBack,
                                                    ToastFailedCallBack, notification.HeroImageUrl, toastTag, notification.Id, launchString, toastScenario);
        }

        /// <summary>
        /// Blocks only when the user is logged in, the user-notification toggle is on and the
        /// settings disable toasts for this category. In every other case the toast is allowed.
        /// </summary>
        internal bool CheckNotificationSettingsEnabled(Notification notificationObj)
        {
            if (IsUserLoggedIn() && ShouldEnableUserNotification && !IsNotificationSettingsEligible(notificationObj))
            {
                LogInfo("CheckNotificationSettingsEnabled Blocked by Notification Settings for category: " + notificationObj.Category);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Looks up the setting for this category on the "toast" channel.
        /// </summary>
        internal virtual bool IsNotificationSettingsEligible(Notification notificationObj)
        {
            return new NotificationSettingsUtility().IsNotificationSettingsEnabled(notificationObj.Category, "toast");
        }

        /// <summary>
        /// Returns ToastScenario.Default for every notification; the argument is not read.
        /// </summary>
        internal ToastScenario GetToastScenario(Notification notificationObj)
        {
            return ToastScenario.Default;
        }

        /// <summary>
        /// Builds one ToastButton per OmenNotification button, sorted by ToastButtonOrder from
        /// highest to lowest, so orders 1 and 2 put the order-2 button first. Buttons whose action
        /// is "appLaunch" reuse the main launch string with its promoted pages, and other actions
        /// get a launch string with null pages. With no buttons it returns an empty array, never
        /// null.
        /// </summary>
        internal ToastButton[] GetToastButtons(OmenNotification notification, string launchString, string appId)
        {
            ToastButton[] toastButtons = new ToastButton[0];

            if (notification.ToastButtons != null && notification.ToastButtons.Length > 0)
            {
                toastButtons = new ToastButton[notification.ToastButtons.Length];
                var omenToastButtons = notification.ToastButtons.ToList().OrderByDescending(tb => tb.ToastButtonOrder);

                for (int index = 0; index < omenToastButtons.Count(); index++)
                {
                    var toastButtonItem = omenToastButtons.ElementAt(index);
                    var toastActionString = toastButtonItem.ToastButtonAction.Equals("appLaunch") ? launchString : GetLaunchString(toastButtonItem.ToastButtonAction, notification.Id, null, null, appId);
                    toastButtons[index] = new ToastButton(toastButtonItem.ToastButtonText, toastActionString);
                    toastButtons[index].ImageUri = toastButtonItem.ToastButtonIconUrl;
                }
            }

            return toastButtons;
        }

        /// <summary>
        /// Update Welcome notification timestamp to prevent immediate welcome notification when notification center is activated.
        /// </summary>
        /// <param name="notificationObj">notificationObj</param>
        internal void UpdateShownTimeStamp(Notification notificationObj)
        {
            // The category match is exact and case-sensitive, so only "WELCOME" moves the shared
            // timestamp.
            if (ShouldEnableWelcomeNotification && notificationObj.Category == "WELCOME")
            {
                NotificationStore.WelcomeShownTimestamp = DateTime.UtcNow.Ticks;
            }
        }

        /// <summary>
        /// Get icon path of toast.
        /// </summary>
        /// <param name="notificationObj">notificationObj</param>
        /// <param name="isUserNotification">isUserNotification</param>
        /// <param name="notification">notification</param>
        /// <returns>Path for icon image</returns>
        internal string GetImagePath(Notification notificationObj, bool isUserNotification, OmenNotification notification)
        {
            // Gallery user notifications use the stack-dependent logo before any avatar check is
            // made.
            if (notificationObj.Category == "GALLERY" && isUserNotification)
            {
                if (this._commonStore.CurrentStack != ServerStack.prod)
                {
                    return "https://itg-cms.example/notification/App_Logo.png";
                }

                return "https://cms.example/notification/App_Logo.png";
            }

            // Templated user notifications use the avatar. When FileUtils.ResourceExists finds the
            // avatar path under IXVEVO.UnifiedLogin, metadata is refreshed through
            // GetAvatarImageMetadata and the host URL is prefixed; any other name is resolved
            // through GetAvatarPath.
            if (isUserNotification && notificationObj.UseMessageTemplate)
            {
                var avatarFileUtils = new FileUtils();
                var path = $"images/avatar/{notificationObj.RequesterAvatarName}";

                if (avatarFileUtils.ResourceExists(path, "IXVEVO.UnifiedLogin"))
                {
                    var avatarUpdate = new HPIDClientConfig(LoginUtilities.LoginSecC(), true);
                    avatarUpdate.GetAvatarImageMetadata();

                    // If AvatarImageMetadataList.Instance is null, the concatenation yields just
                    // the avatar name.
                    return AvatarImageMetadataList.Instance?.HostUrl + notificationObj.RequesterAvatarName;
                }

                return this._notificationUtilities.GetAvatarPath(notificationObj.RequesterAvatarName);
            }
            else if (isUserNotification && !notificationObj.UseMessageTemplate)
            {
                // Non-templated user notifications use RequesterAvatarName unchanged as the image
                // value.
                return notificationObj.RequesterAvatarName;
            }

            // Non-user notifications use the logo URL from their content.
            return notification.AppLogoImageUrl;
        }

        /// <summary>
        /// Get toast tag for notifications.
        /// </summary>
        /// <param name="notificationObj">notificationObj</param>
        /// <param name="isUserNotification">isUserNotification</param>
        /// <returns>Toast Tag Enum</returns>
        internal ToastTag GetToastTag(Notification notificationObj, bool isUserNotification)
        {
            // Same branch order as GetImagePath, so the AvatarOnTop layout pairs with the avatar
            // image and every other case uses LogoImageOnly.
            if (notificationObj.Category == "GALLERY" && isUserNotification)
            {
                return ToastTag.LogoImageOnly;
            }
            else if (isUserNotification && notificationObj.UseMessageTemplate)
            {
                return ToastTag.AvatarOnTop;
            }

            return ToastTag.LogoImageOnly;
        }

        /// <summary>
        /// Virtual so a derived class can supply the login state.
        /// </summary>
        internal virtual bool IsUserLoggedIn()
        {
            return this._notificationUtilities.IsUserLoggedIn();
        }

        /// <summary>
        /// Copy the notification's metadata into a new notification object.
        /// </summary>
        /// <param name="notificationObj">notificationObject</param>
        /// <returns>notification object</returns>
        internal Notification UpdateNotificationMetadata(Notification notificationObj)
        {
            // Fills in a missing tag and FriendlyId on the incoming object before copying, using
            // the same derivation as the server path.
            if (String.IsNullOrEmpty(notificationObj.ToastTag))
            {
                notificationObj.ToastTag = notificationObj.ID.Substring(0, Math.Min(notificationObj.ID.Length, TOAST_TAG_LENGTH));
            }

            if (String.IsNullOrEmpty(notificationObj.FriendlyId))
            {
                notificationObj.FriendlyId = notificationObj.ToastTag;
            }

            // The copy starts as a fresh toast, with NotShown, ReshowCount 0 and ToastTimeStamp at
            // MinValue. Content holds the whole incoming Notification as JSON, which
            // SendEligibleToastNotification later reads as an OmenNotification.
            Notification notification = new Notification
            {
                ID = notificationObj.ID,
                ToastTag = notificationObj.ToastTag,
                State = (int)NotificationSF.NotShown,
                Content = JsonConvert.SerializeObject(notificationObj),
                ContentRefreshTimeStamp = DateTime.UtcNow.Ticks,
                ExpiryTimeStamp = notificationObj.ExpiryTimeStamp,
                ToastTimeStamp = DateTime.MinValue.Ticks,
                FriendlyId = notificationObj.FriendlyId,
                ScheduleAt = notificationObj.ScheduleAt,
                ReshowCount = NotificationConstants.ZERO,
                NotificationType = notificationObj.NotificationType,
                ReShowTimeDuration = notificationObj.ReShowTimeDuration,
                Category = notificationObj.Category,
                SubCategory = notificationObj.SubCategory,
                RequesterAvatarName = notificationObj.RequesterAvatarName,
                Title = notificationObj.Title,
                Message = notificationObj.Message,
                ActiveFromTimestamp = notificationObj.ActiveFromTimestamp,
                OriginatedBy = notificationObj.OriginatedBy,
                UserId = notificationObj.UserId,
                CreatedAt = notificationObj.CreatedAt,
                RequesterClientId = notificationObj.RequesterClientId,
                PromotedPage = notificationObj.PromotedPage,
                PromotedPageSecondLevel = notificationObj.PromotedPageSecondLevel,
                UseMessageTemplate = notificationObj.UseMessageTemplate,
                MainCategory = notificationObj.MainCategory,
            };

            return notification;
        }

        /// <summary>
        /// A notification with ReshowCount above 0 is marked blocked, reported with reshow-blocked
        /// analytics and saved; first-time notifications pass through untouched.
        /// </summary>
        internal void HandleReshowBlock(Notification notificationObj)
        {
            if (notificationObj.ReshowCount > 0)
            {
                notificationObj.State |= (int)NotificationSF.BlockedSFMask;
                notificationObj.ToastTimeStamp = DateTime.UtcNow.Ticks;
                SubmitMSAnalytics(notificationObj, reshowBlocked: true);
                LogInfo("HandleReshowBlock Submitted Reshow Blocked Analytics : " + notificationObj.ID);
                this._notificationRepositoryHelper.InsertOrUpdate(notificationObj);
            }
        }

        /// <summary>
        /// Adds DELAY_SEC to the wait and starts a one-shot timer that no field keeps. When it
        /// fires, every repository notification is processed again, not only the scheduled one.
        /// Example: 5400 seconds plus the delay becomes the interval in milliseconds.
        /// </summary>
        private void StartScheduleTimer(double scheduleDurationSeconds)
        {
            scheduleDurationSeconds += NotificationConstants.DELAY_SEC;
            var scheduleTimer = new System.Timers.Timer(TimeSpan.FromSeconds(scheduleDurationSeconds).TotalMilliseconds);
            scheduleTimer.Elapsed += ScheduleTimeElapsed;
            scheduleTimer.AutoReset = false;
            scheduleTimer.Enabled = true;
            scheduleTimer.Start();
        }

        /// <summary>
        /// Runs on a timer thread; the static lock keeps two schedule timers that fire together
        /// from processing the repository at the same time.
        /// </summary>
        private void ScheduleTimeElapsed(object sender, ElapsedEventArgs e)
        {
            lock (_scheduleLockobj)
            {
                SendScheduledToastNotification();
            }
        }

        /// <summary>
        /// Returns the whole repository list, the same result as GetNotifications; nothing here
        /// filters by schedule.
        /// </summary>
        public List<Notification> GetScheduledNotification()
        {
            return this._notificationRepositoryHelper.GetNotificationsFromRepo();
        }

        /// <summary>
        /// Called both by schedule timers and at the end of every poll tick.
        /// </summary>
        public void SendScheduledToastNotification()
        {
            LogInfo("Calling SendScheduledToastNotification to send scheduled notification");
            List<Notification> notifications = GetScheduledNotification();
            ProcessNotificationList(notifications);
        }

        /// <summary>
        /// Returns the seconds from now until today's ScheduleAt time in local time, or 0 to mean
        /// show now. toastTime starts as the current UTC time and becomes the scheduled time in UTC
        /// only for a positive result. Example: at 14:00:00, "15:30:00" gives 5400, and "09:00:00"
        /// has already passed today and gives 0.
        /// </summary>
        private double GetScheduleDuration(string scheduleAt, out DateTime toastTime)
        {
            DateTime curDateTime = DateTime.Now;
            toastTime = curDateTime.ToUniversalTime();
            if (string.IsNullOrEmpty(scheduleAt))
            {
                return NotificationConstants.ZERO;
            }

            try
            {
                if (!ValidateScheduleAt(scheduleAt, out int hours, out int minutes, out int seconds))
                {
                    return NotificationConstants.ZERO;
                }

                // The date is always today, so a time already past is not moved to tomorrow.
                var scheduleDateTime = new DateTime(curDateTime.Year, curDateTime.Month, curDateTime.Day, hours, minutes, seconds);
                LogInfo($"{nameof(GetScheduleDuration)} hours: {hours} : mins : {minutes} : seconds : {seconds}");
                TimeSpan timeDifference = scheduleDateTime.Subtract(curDateTime);
                // Differences under one second count as due now.
                if (timeDifference.TotalSeconds < 1)
                {
                    return NotificationConstants.ZERO;
                }

                toastTime = scheduleDateTime.ToUniversalTime();
                return timeDifference.TotalSeconds;
            }
            catch (Exception e)
            {
                LogError("GetScheduleDuration: " + e.Message);
            }

            return NotificationConstants.ZERO;
        }

        /// <summary>
        /// Parses "H:M:S". Hours must lie from 0 to MAX_HOURS minus 1, and minutes and seconds from
        /// 0 to MAX_MIN_SEC minus 1, because Enumerable.Range(0, n) holds 0 through n-1. Fewer than
        /// three parts or non-numeric parts throw inside the try and give false, as do out-of-range
        /// values.
        /// </summary>
        private bool ValidateScheduleAt(string scheduleAt, out int hours, out int minutes, out int seconds)
        {
            hours = NotificationConstants.ZERO;
            minutes = NotificationConstants.ZERO;
            seconds = NotificationConstants.ZERO;
            try
            {
                string[] scheduleAtTime = scheduleAt.Split(':');
                hours = Convert.ToInt32(scheduleAtTime[0]);
                minutes = Convert.ToInt32(scheduleAtTime[1]);
                seconds = Convert.ToInt32(scheduleAtTime[2]);

                if (Enumerable.Range(NotificationConstants.ZERO, NotificationConstants.MAX_HOURS).Contains(hours)
                    && Enumerable.Range(NotificationConstants.ZERO, NotificationConstants.MAX_MIN_SEC).Contains(minutes)
                    && Enumerable.Range(NotificationConstants.ZERO, NotificationConstants.MAX_MIN_SEC).Contains(seconds))
                {
                    LogInfo("ValidateScheduleAt Valid schedule time : " + scheduleAt);
                    return true;
                }
            }
            catch (Exception e)
            {
                LogError("ValidateScheduleAt Error in validating schedule time: " + e.Message);
            }

            return false;
        }

        /// <summary>
        /// Encodes the toast arguments with QueryString, and keys with null promoted pages are
        /// still added. ToastActivatedCallBack later searches these arguments for the dismiss
        /// marker.
        /// </summary>
        private static string GetLaunchString(string action, string remoteId, string promotedPage, string promotedPageSecondLevel, string appId)
        {
            QueryString queryString = new QueryString();
            queryString.Add("action", action);
            queryString.Add("remoteId", remoteId);
            queryString.Add("promotedPage", promotedPage);
            queryString.Add("promotedPageSecondLevel", promotedPageSecondLevel);
            queryString.Add("appId", appId);
            return queryString.ToString();
        }

        /// <summary>
        /// Finds notifications with every AnalyticsRequired bit set and not every
        /// Analyticssubmitted bit set, submits analytics for them in parallel, then saves the whole
        /// batch. A null repository result is treated as empty.
        /// </summary>
        private void SubmitAnalytics()
        {
            IEnumerable<Notification> notificationListFromRepository = this._notificationRepositoryHelper.GetNotificationsByStateFlags(NotificationSF.AnalyticsRequired) ?? Enumerable.Empty<Notification>();
            var notificationList = notificationListFromRepository.Where(n => (n.State & (int)NotificationSF.AnalyticsRequired) == (int)NotificationSF.AnalyticsRequired)
                                                                 .Where(n => !((n.State & (int)NotificationSF.Analyticssubmitted) == (int)NotificationSF.Analyticssubmitted)).ToList();

            // Parallel.ForEach returns only after every submission has finished, so the save below
            // sees the completed batch.
            Parallel.ForEach(notificationList, (Notification n) =>
            {
                this._notificationAnalytics.SubmitAnalytics(n, this._microsoftStoreCustomEvent, false);
            });

            this._notificationRepositoryHelper.InsertOrUpdate(notificationList);
        }

        /// <summary>
        /// Runs at the end of each poll, after analytics submission.
        /// </summary>
        internal void CleanExpired()
        {
            this._notificationRepositoryHelper.DeleteExpiredToastNotifications();
        }

        /// <summary>
        /// Failure callback. For a toast with a remote id, it marks the stored notification blocked
        /// and submits analytics once, guarded by the full BlockedSFMask check. A missing record
        /// throws and is only logged.
        /// </summary>
        private void ToastFailedCallBack(ToastNotification sender, ToastFailedEventArgs args)
        {
            try
            {
                string remoteId = sender?.RemoteId;
                if (!string.IsNullOrEmpty(remoteId))
                {
                    Notification notificationObj = this._notificationRepositoryHelper.GetNotificationById(remoteId);
                    if ((notificationObj.State & (int)NotificationSF.BlockedSFMask) != (int)NotificationSF.BlockedSFMask)
                    {
                        notificationObj.State |= (int)NotificationSF.BlockedSFMask;
                        this._notificationAnalytics.SubmitAnalytics(notificationObj, this._microsoftStoreCustomEvent);
                        this._notificationRepositoryHelper.InsertOrUpdate(notificationObj);
                        LogInfo("ToastFailedCallBack: Blocked Notification analytics submitted to MS from background for ID : " + remoteId);
                    }
                }

                LogInfo("ToastFailedCallBack");
            }
            catch (Exception e)
            {
                LogError("ToastFailedCallBack: " + e.Message);
            }
        }

        /// <summary>
        /// Activation callback; the work moves onto a pool task and the callback returns at once.
        /// Only arguments that contain the dismiss marker submit dismiss analytics and record the
        /// dismiss time, and other activations do nothing here.
        /// </summary>
        private void ToastActivatedCallBack(ToastNotification sender, object args)
        {
            LogInfo("ToastActivatedCallBack");
            var remoteId = sender?.RemoteId;
            var action = (args as ToastActivatedEventArgs).Arguments;

            Task.Run(() =>
            {
                if (action.Contains(_toastArgDismiss))
                {
                    LogInfo("Toast Dismiss button is clicked");
                    SubmitDismissAnalytics(NotificationSF.Dismiss, remoteId);
                    this._toastNotificationAnalyticsRepositoryHelper.UpdateToastDismissAnalytics(remoteId, DateTime.UtcNow.Ticks);
                }
            });
        }

        /// <summary>
        /// Only a user cancel counts as a dismissal. Reasons such as ApplicationHidden or TimedOut
        /// are absent from the map, so they are only logged.
        /// </summary>
        private void ToastDismissedCallBack(ToastNotification sender, ToastDismissedEventArgs args)
        {
            try
            {
                string remoteId = sender?.RemoteId;
                var reasonToStateDict = new Dictionary<ToastDismissalReason, NotificationSF>
                {
                    { ToastDismissalReason.UserCanceled, NotificationSF.Dismiss },
                };

                if (!string.IsNullOrEmpty(remoteId) && reasonToStateDict.TryGetValue(args.Reason, out NotificationSF stateToStore))
                {
                    SubmitDismissAnalytics(stateToStore, remoteId);
                    this._toastNotificationAnalyticsRepositoryHelper.UpdateToastDismissAnalytics(remoteId, DateTime.UtcNow.Ticks);
                }

                LogInfo("ToastDismissedCallBack : " + remoteId);
            }
            catch (Exception e)
            {
                LogError("ToastDismissedCallBack: " + e.Message);
            }
        }

        /// <summary>
        /// Submit dismiss analytics to Microsoft store.
        /// </summary>
        /// <param name="stateToStore">stateToStore</param>
        /// <param name="remoteId">remoteId</param>
        internal void SubmitDismissAnalytics(NotificationSF stateToStore, string remoteId)
        {
            Notification notificationObj = this._notificationRepositoryHelper.GetNotificationById(remoteId);
            LogInfo($"{nameof(ToastDismissedCallBack)}: ToastDismissedCallBack State to store : {(int)stateToStore}");
            // Skips notifications with every AnalyticsRequiredMask bit set; otherwise it ORs in
            // the given state, submits analytics and saves. A missing record throws to the caller.
            if ((notificationObj.State & (int)NotificationSF.AnalyticsRequiredMask) != (int)NotificationSF.AnalyticsRequiredMask)
            {
                notificationObj.State |= (int)stateToStore;
                this._notificationAnalytics.SubmitAnalytics(notificationObj, this._microsoftStoreCustomEvent);
                this._notificationRepositoryHelper.InsertOrUpdate(notificationObj);
                LogInfo("ToastDismissedCallBack: ToastDismissedCallBack Notification analytics submitted to MS from background for ID : " + remoteId);
            }
        }

        /// <summary>
        /// Accepts a server notification only if its type has the ToastAndInApp flag and it is
        /// either unknown locally or stored without the Shown and Scheduled flags. Example: a
        /// re-sent notification that was already shown is dropped, while one stored but never shown
        /// is refreshed.
        /// </summary>
        private bool IsNotificationEligibleToShow(OmenNotification notification)
        {
            if (!notification.NotificationType.HasFlag(NotificationType.ToastAndInApp))
            {
                return false;
            }

            Notification notificationObj = this._notificationRepositoryHelper.GetNotificationById(notification.Id);

            if (notificationObj == null)
            {
                return true;
            }

            if ((notificationObj.State & (int)NotificationSF.Shown) == (int)NotificationSF.Shown ||
                 (notificationObj.State & (int)NotificationSF.Scheduled) == (int)NotificationSF.Scheduled)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates the poll timer and attaches PollTimeElapsed; StartTimer then sets AutoReset and
        /// starts it.
        /// </summary>
        private void StartNewTimerInstance(double pollDurationSeconds)
        {
            this._updateTimer = new System.Timers.Timer(TimeSpan.FromSeconds(pollDurationSeconds).TotalMilliseconds);
            this._updateTimer.Elapsed += PollTimeElapsed;
        }

        /// <summary>
        /// Creates the focus-assist timer and attaches FocusAssistTimerElapsed;
        /// StartFocusAssistTimer then sets AutoReset and starts it.
        /// </summary>
        private void StartNewFocusAssistTimerInstance(double pollDurationSeconds)
        {
            this._focusAssistTimer = new System.Timers.Timer(TimeSpan.FromSeconds(pollDurationSeconds).TotalMilliseconds);
            this._focusAssistTimer.Elapsed += FocusAssistTimerElapsed;
        }

        /// <summary>
        /// Stops, detaches the handler and disposes, so the replaced timer no longer calls
        /// PollTimeElapsed.
        /// </summary>
        private void StopTimer()
        {
            this._updateTimer.Stop();
            this._updateTimer.Elapsed -= PollTimeElapsed;
            this._updateTimer.Dispose();
        }

        /// <summary>
        /// Same teardown as StopTimer, applied to the focus-assist timer and its handler.
        /// </summary>
        private void StopFocusAssistTimer()
        {
            this._focusAssistTimer.Stop();
            this._focusAssistTimer.Elapsed -= FocusAssistTimerElapsed;
            this._focusAssistTimer.Dispose();
        }

        /// <summary>
        /// Stores the poll time as UTC Unix seconds; IsNotificationPollEligible converts it back to
        /// measure the time since the last successful poll.
        /// </summary>
        private void UpdateLastNotificationPollTimeStamp()
        {
            this._commonStore.LastToastNotificationSeenTimestamp = new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds();
        }

        /// <summary>
        /// Each poll tick runs the guarded poll, then a scheduled pass over all stored
        /// notifications. SendToastNotification is not awaited, but its body has no await, so it
        /// finishes before the second call begins.
        /// </summary>
        private void PollTimeElapsed(object sender, ElapsedEventArgs e)
        {
            LogInfo("Calling PollTimeElapsed");
            SendToastNotification();
            SendScheduledToastNotification();
        }

        /// <summary>
        /// Each focus-assist tick re-checks lock and focus state. A deferred result recreates this
        /// timer through StartFocusAssistTimer, and a show result runs the pass.
        /// </summary>
        private void FocusAssistTimerElapsed(object sender, ElapsedEventArgs e)
        {
            HandleFocusAssistTimerAndNotificationShow();
        }

        /// <summary>
        /// Polling is allowed only when at least SILENT_DURATION_SEC have passed since the first
        /// Windows login, and either no poll was recorded (timestamp 0) or at least
        /// _pollDurationSeconds have passed since the last one. Example: with a 3600-second
        /// interval, a last poll 1800 seconds ago gives false and one 3700 seconds ago gives true.
        /// Any exception gives false.
        /// </summary>
        private bool IsNotificationPollEligible()
        {
            try
            {
                //NotificationSilentPeriod
                TimeSpan timeSinceWindowsFirstLogin = this._notificationsBgUtility.GetTimeSinceWindowsFirstLogin();
                if (timeSinceWindowsFirstLogin.TotalSeconds < NotificationConstants.SILENT_DURATION_SEC)
                {
                    LogInfo($"{nameof(IsNotificationPollEligible)}:Notification Not Eligible based on silent period duration: {timeSinceWindowsFirstLogin.TotalSeconds}");
                    return false;
                }

                if (this._commonStore.LastToastNotificationSeenTimestamp == 0)
                {
                    LogInfo($"{nameof(IsNotificationPollEligible)}:NotificationPollEligible LastToastNotificationSeenTimestamp: {this._commonStore.LastToastNotificationSeenTimestamp}");
                    return true;
                }

                // The variable is reused here to hold the time since the last recorded poll, not
                // since login.
                timeSinceWindowsFirstLogin = DateTime.UtcNow.Subtract(this._notificationsBgUtility.ConvertSecondsToDateTime(this._commonStore.LastToastNotificationSeenTimestamp));
                LogInfo($"{nameof(IsNotificationPollEligible)}: Duration since last poll: {timeSinceWindowsFirstLogin.TotalSeconds}");
                LogInfo($"{nameof(IsNotificationPollEligible)}: Poll Duration {this._pollDurationSeconds}");
                if (timeSinceWindowsFirstLogin.TotalSeconds >= this._pollDurationSeconds)
                {
                    LogInfo($"{nameof(IsNotificationPollEligible)}:NotificationPollEligible based on duration: {timeSinceWindowsFirstLogin.TotalSeconds}");
                    return true;
                }
            }
            catch (Exception e)
            {
                LogError("IsNotificationPollEligible: " + e.Message);
            }

            return false;
        }
    }
}
