namespace IXVEVO.Omen.Core.Common.Events
{
    using System;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Events that the background service raises to its features, such as the loaded config.
    /// </summary>
    public static class CustomEventHandler
    {
        public static event EventHandler EventHandler;

        public static void Raise(object sender, EventArgs eventArgs)
        {
            EventHandler?.Invoke(sender, eventArgs);
        }
    }

    public class ConfigEventArg : EventArgs
    {
        public JObject EventArg { get; set; }
    }
}
