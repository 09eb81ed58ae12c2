/*
 * Converts between message classes and JSON envelopes of the form {"type": name, "payload":
 * {...}}. The constructor scans the executing assembly once. It maps each ServerMessage subclass
 * to its MessageInfo name for output, and each name to its ClientMessage subclass for input.
 * Unknown or unreadable input gives an empty string or ClientMessage.Empty instead of an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CalreLor.LuxService.Messages.Client.Base;
using CalreLor.LuxService.Messages.Server.Base;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace CalreLor.LuxService.Messages
{
    public class MessageSerializer
    {
        private const string PropNameType = "type";
        private const string PropNamePayload = "payload";

        /// <summary>
        /// One shared serializer writes camelCase names, so a property Gain appears as "gain".
        /// </summary>
        private static readonly JsonSerializer Serializer = new JsonSerializer
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };

        private readonly IDictionary<Type, string> _serverMessageTypeMapper;
        private readonly IDictionary<string, Type> _clientMessageTypeMapper;

        public MessageSerializer()
        {
            // IsSubclassOf also matches indirect subclasses. Classes without a MessageInfo
            // attribute are left out and can't be sent or received.
            var types = Assembly.GetExecutingAssembly().GetTypes()
                .Where(t => t.IsSubclassOf(typeof(ServerMessage)) || t.IsSubclassOf(typeof(ClientMessage)))
                .Select(t => (t, t.GetCustomAttribute<MessageInfoAttribute>()))
                .Where(ti => ti.Item2 != null)
                .ToList();
            _serverMessageTypeMapper = types
                .Where(ti => ti.t.IsSubclassOf(typeof(ServerMessage)))
                .ToDictionary(ti => ti.t, ti => ti.Item2.Name);
            // ToDictionary throws in the constructor if two client message classes share a name.
            _clientMessageTypeMapper = types
                .Where(ti => ti.t.IsSubclassOf(typeof(ClientMessage)))
                .ToDictionary(ti => ti.Item2.Name, ti => ti.t);
        }

        public string GetClientMessageName(ClientMessage clientMessage)
        {
            // Reverse lookup by scanning the map; returns null for a type that has no registered
            // name.
            return _clientMessageTypeMapper.Where(kv => kv.Value == clientMessage.GetType()).Select(kv => kv.Key).FirstOrDefault();
        }

        public string SerializeServerMessage(ServerMessage messageObject)
        {
            // Null or unregistered messages produce an empty string.
            if (messageObject == null || !_serverMessageTypeMapper.TryGetValue(messageObject.GetType(), out var type))
            {
                return string.Empty;
            }

            // For example, a ChargerChangeMessage with IsConnected true becomes
            // {"type":"CHARGER_CHANGE","payload":{...}} and its payload contains
            // "isConnected":true.
            var message = new JObject(
                new JProperty(PropNameType, type),
                new JProperty(
                    PropNamePayload,
                    JObject.FromObject(
                        messageObject,
                        Serializer
                    )
                )
            );

            // Formatting.None writes compact JSON on a single line.
            return message.ToString(Formatting.None);
        }

        public ClientMessage DeserializeClientMessage(string messageString)
        {
            JObject root = null;
            try
            {
                // Parse throws on malformed text. Valid JSON that is not an object, such as an
                // array, becomes null through the cast.
                root = JToken.Parse(messageString) as JObject;
            }
            catch
            {
                // Ignored
            }

            if (root == null)
            {
                return ClientMessage.Empty;
            }

            // A missing type becomes "", which only matches a class whose MessageInfo name is
            // empty.
            var type = root.Property(PropNameType)?.Value?.ToString() ?? string.Empty;
            // A missing payload deserializes as an empty object, so a message type with no fields
            // can be sent with "type" alone.
            var payload = root.Property(PropNamePayload)?.Value ?? new JObject();

            if (!_clientMessageTypeMapper.TryGetValue(type, out var typeObject) || typeObject == null)
            {
                return ClientMessage.Empty;
            }

            try
            {
                // A payload of JSON null converts to null and is returned as ClientMessage.Empty.
                var message = payload.ToObject(typeObject, Serializer) as ClientMessage;
                return message ?? ClientMessage.Empty;
            }
            catch
            {
                // A payload that does not fit the message type
                return ClientMessage.Empty;
            }
        }
    }
}
