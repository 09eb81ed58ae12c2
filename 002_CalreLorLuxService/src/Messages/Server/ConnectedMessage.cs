/*
 * Sent as CONNECTED, with name, version, session id, environment and flags. Strings default to
 * empty and Flags to an empty array, so none of them start as null.
 */
using System.Collections.Generic;
using CalreLor.LuxService.Messages.Server.Base;

namespace CalreLor.LuxService.Messages.Server
{
    [MessageInfo("CONNECTED")]
    public sealed class ConnectedMessage : ServerMessage
    {
        public string Name { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public string SessionId { get; set; } = string.Empty;
        public string Environment { get; set; } = string.Empty;
        public IEnumerable<string> Flags { get; set; } = System.Array.Empty<string>();
    }
}
