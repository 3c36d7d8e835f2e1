/*
 * Logs a named custom event; OCCCommonStore passes it to the store logger.
 */
namespace IXVEVO.Omen.Core.Utilities
{
    public interface IMicrosoftStoreCustomEvent
    {
        void LogCustomEvent(string eventName);
    }
}
