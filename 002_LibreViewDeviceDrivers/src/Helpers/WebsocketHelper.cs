/*
 * Builds the JSON status messages for the web page and sends them over a websocket. LongPollHelper
 * calls CreateMessage too, so both routes carry identical text.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;

namespace LibreViewDeviceDrivers.Helpers
{
    internal static class WebsocketHelper
    {
        private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

        public static void SendMessage(WebSocket ws, string type, string client, string version, string clientPlatform,
            JObject payload = null)
        {
            // With no payload the message still has the key, as "payload":null, next to type,
            // client, version and clientPlatform.
            string message = CreateMessage(type, client, version, clientPlatform, payload);
            Log.Info($"websocket message: {message}");
            // ws must already be connected; LddManager.Main connects it before any read begins.
            ws.Send(message);
        }

        /// <summary>
        /// One status message for the web page, the same over the websocket and the long poll.
        /// </summary>
        public static string CreateMessage(string type, string client, string version, string clientPlatform,
            JObject payload) =>
            new JObject
            {
                { "type", type },
                { "client", client },
                { "version", version },
                { "clientPlatform", clientPlatform },
                { "payload", payload }
            }.ToString(Formatting.None);
    }
}
