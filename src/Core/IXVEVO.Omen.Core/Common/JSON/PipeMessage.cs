namespace IXVEVO.Omen.Core.Common.JSON
{
    using System;
    using System.Collections.Generic;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// The text a pipe carries: the message with its type, so that the receiver gets the same type back.
    /// Only plain values, the product's own types and lists of them are read back.
    /// </summary>
    public static class PipeMessage
    {
        /// <summary>
        /// Stores the runtime type's assembly-qualified name beside the value, so the reader can
        /// rebuild the same type rather than a bare JObject.
        /// </summary>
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
            // With throwOnError an unknown type name throws instead of giving null, so type is
            // never null below.
            var type = Type.GetType((string)envelope["Type"], throwOnError: true);
            // The type is checked before ToObject, so no instance of a refused type is ever built.
            if (!IsKnownType(type))
            {
                throw new JsonSerializationException($"Type {type.FullName} is not read from a pipe.");
            }

            return envelope["Value"].ToObject(type);
        }

        private static bool IsKnownType(Type type)
        {
            // A List<T> is read only when its element type is read; any other generic collection
            // falls through to the checks below.
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                return IsKnownType(type.GetGenericArguments()[0]);
            }

            // Enums, decimal and DateTime are not primitive, so they pass only when their assembly
            // name starts with "IXVEVO.Omen." (ordinal, case-sensitive).
            return type.IsPrimitive || type == typeof(string) || type.Assembly.GetName().Name.StartsWith("IXVEVO.Omen.", StringComparison.Ordinal);
        }
    }
}
