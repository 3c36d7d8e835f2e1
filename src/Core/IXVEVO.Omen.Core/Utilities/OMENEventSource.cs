/*
 * Writes informational and error messages as events of one process-wide event source, which
 * listeners can collect by its name.
 */
namespace IXVEVO.Omen.Core.Utilities
{
    using System.Diagnostics.Tracing;

    [EventSource(Name = "IXVEVO-Omen")]
    public sealed class OMENEventSource : EventSource
    {
        public static readonly OMENEventSource Log = new OMENEventSource();

        [Event(1, Level = EventLevel.Informational)]
        public void Info(string message)
        {
            // The ID passed here must match the ID in the Event attribute.
            this.WriteEvent(1, message);
        }

        [Event(2, Level = EventLevel.Error)]
        public void Error(string message)
        {
            this.WriteEvent(2, message);
        }
    }
}
