// Stand-in for the Windows toast platform (Windows.Foundation and Windows.UI.Notifications), which exists only on Windows.
// The notifier prints each toast it shows and keeps it by tag, so that a run can raise the user's click, a dismissal or
// a failure on it; its setting comes from OMEN_TOAST_SETTING (Enabled, DisabledForApplication or DisabledForUser).
namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.UI.Notifications
{
    using System;
    using System.Collections.Concurrent;
    using global::Windows.Foundation;

    public enum ToastDismissalReason
    {
        UserCanceled,
        ApplicationHidden,
        TimedOut,
    }

    /// <summary>
    /// Lacks the DisabledByGroupPolicy and DisabledByManifest values of the Windows enum, so only
    /// three settings can come up here.
    /// </summary>
    public enum NotificationSetting
    {
        Enabled,
        DisabledForApplication,
        DisabledForUser,
    }

    public class ToastNotification
    {
        /// <summary>
        /// Takes the content as a plain string, where the Windows class takes an XmlDocument.
        /// </summary>
        public ToastNotification(string content)
        {
            this.Content = content;
        }

        public event TypedEventHandler<ToastNotification, object> Activated;

        public event TypedEventHandler<ToastNotification, ToastDismissedEventArgs> Dismissed;

        public event TypedEventHandler<ToastNotification, ToastFailedEventArgs> Failed;

        public string Content { get; }

        public string Tag { get; set; }

        public string RemoteId { get; set; }

        public void RaiseActivated(string arguments)
        {
            this.Activated?.Invoke(this, new ToastActivatedEventArgs { Arguments = arguments });
        }

        public void RaiseDismissed(ToastDismissalReason reason)
        {
            this.Dismissed?.Invoke(this, new ToastDismissedEventArgs { Reason = reason });
        }

        public void RaiseFailed()
        {
            this.Failed?.Invoke(this, new ToastFailedEventArgs());
        }
    }

    public class ToastActivatedEventArgs
    {
        public string Arguments { get; set; }
    }

    public class ToastDismissedEventArgs
    {
        public ToastDismissalReason Reason { get; set; }
    }

    public class ToastFailedEventArgs
    {
    }

    public class ToastNotifier
    {
        public NotificationSetting Setting => Enum.Parse<NotificationSetting>(Environment.GetEnvironmentVariable("OMEN_TOAST_SETTING") ?? nameof(NotificationSetting.Enabled));

        public void Show(ToastNotification toast)
        {
            ToastNotificationManager.Shown[toast.Tag] = toast;
            Console.WriteLine($"[toast {toast.Tag}] {toast.Content}");
        }
    }

    public static class ToastNotificationManager
    {
        public static ConcurrentDictionary<string, ToastNotification> Shown { get; } = new ConcurrentDictionary<string, ToastNotification>();

        public static ToastNotifier CreateToastNotifier()
        {
            return new ToastNotifier();
        }
    }
}
