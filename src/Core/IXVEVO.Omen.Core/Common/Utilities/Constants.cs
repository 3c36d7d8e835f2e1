namespace IXVEVO.Omen.Core.Common.Utilities
{
    public static class Constants
    {
        public const int HTTPSTATUSCODE_400 = 400;

        /// <summary>
        /// The settings key under which the background service keeps the last config it loaded.
        /// </summary>
        public const string CONFIG_EVENT_KEY = "ConfigEvent";
    }
}
