namespace IXVEVO.Omen.Core.Common.JSON
{
    using System;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// The text a pipe carries: the message with its type, so that the receiver gets the same type back.
    /// </summary>
    public static class PipeMessage
    {
        public static string Serialize(object message)
        {
            var envelope = new JObject
            {
                ["Type"] = message.GetType().AssemblyQualifiedName,
                ["Value"] = JToken.FromObject(message),
            };
            return envelope.ToString(Formatting.None);
        }

        public static object Deserialize(string text)
        {
            var envelope = JObject.Parse(text);
            return envelope["Value"].ToObject(Type.GetType((string)envelope["Type"], throwOnError: true));
        }
    }
}
