/*
 * Writes an informational log line prefixed with the caller's runtime type name, as in
 * "PriorityEngine: text".
 */
namespace IXVEVO.Omen.Core.Common.Extensions
{
    using IXVEVO.Omen.Core.Utilities;

    public static class LoggingExtensions
    {
        public static void LogInfo(this object source, string message)
        {
            OMENEventSource.Log.Info(source.GetType().Name + ": " + message);
        }
    }
}
