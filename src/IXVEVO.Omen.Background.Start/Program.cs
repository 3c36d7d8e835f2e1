/*
 * Console driver for the background notifications Entry: it prints what Initial returns, then
 * turns each typed line into the call the system would otherwise make, until end of input or quit.
 * A config command stores the parsed file under CONFIG_EVENT_KEY before raising the config event,
 * so readers of the stored config see the new one. Toast commands act on toasts the notifier kept
 * by tag.
 */
namespace IXVEVO.Omen.Background.Start
{
    using System;
    using System.Diagnostics.Tracing;
    using System.IO;
    using global::Windows.UI.Notifications;
    using IXVEVO.Omen.Core.Common.Events;
    using IXVEVO.Omen.Core.Common.Utilities;
    using IXVEVO.Omen.Core.Utilities;
    using IXVEVO.Omen.Features.Services.Notifications.Background;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Does the OMEN background service's part for the notifications feature: loads it, then passes on what is typed.
    /// </summary>
    internal static class Program
    {
        private const string Usage = "commands: power | unlock | config FILE | click TAG ARGUMENTS | dismiss TAG | fail TAG | quit";

        private static void Main()
        {
            // Log events are printed only while the listener lives, so it spans the whole loop.
            using (new ConsoleLogListener())
            {
                var entry = new Entry();
                Console.WriteLine("Initial: " + entry.Initial());
                Console.WriteLine(Usage);
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    // At most three pieces: command, tag or file, then the rest unsplit, so click
                    // arguments may hold spaces; runs of spaces yield no empty pieces.
                    var words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                    switch (words.Length > 0 ? words[0] : string.Empty)
                    {
                        case "power":
                            entry.PowerEvent(null);
                            break;

                        case "unlock":
                            entry.UserUnlock();
                            break;

                        // Without a file name this case does not match and default prints the
                        // usage; a missing file or bad JSON throws out of Main.
                        case "config" when words.Length > 1:
                            var config = JObject.Parse(File.ReadAllText(words[1]));
                            SettingsFile.Set(Constants.CONFIG_EVENT_KEY, config);
                            CustomEventHandler.Raise(null, new ConfigEventArg { EventArg = config });
                            break;

                        case "click":
                        case "dismiss":
                        case "fail":
                            RaiseOnToast(words);
                            break;

                        default:
                            Console.WriteLine(Usage);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Does to the shown toast with the given tag what the user or the toast platform would.
        /// </summary>
        private static void RaiseOnToast(string[] words)
        {
            // Also reached when the command gives no tag.
            if (words.Length < 2 || !ToastNotificationManager.Shown.TryGetValue(words[1], out var toast))
            {
                Console.WriteLine("No toast shown with that tag");
            }
            else if (words[0] == "click")
            {
                // A click without arguments passes an empty string.
                toast.RaiseActivated(words.Length > 2 ? words[2] : string.Empty);
            }
            else if (words[0] == "dismiss")
            {
                toast.RaiseDismissed(ToastDismissalReason.UserCanceled);
            }
            else
            {
                toast.RaiseFailed();
            }
        }

        private sealed class ConsoleLogListener : EventListener
        {
            protected override void OnEventSourceCreated(EventSource eventSource)
            {
                // Only the source named IXVEVO-Omen is enabled, at Informational and more severe
                // levels.
                if (eventSource.Name == "IXVEVO-Omen")
                {
                    this.EnableEvents(eventSource, EventLevel.Informational);
                }
            }

            protected override void OnEventWritten(EventWrittenEventArgs eventData)
            {
                // Only the first payload item is printed, as the message.
                Console.WriteLine($"[{eventData.Level}] {eventData.Payload[0]}");
            }
        }
    }
}
