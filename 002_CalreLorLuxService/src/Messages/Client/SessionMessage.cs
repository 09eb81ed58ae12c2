/*
 * Session id and started flag, with no MessageInfo tag and no serial number.
 */
using System;
using CalreLor.LuxService.Messages.Client.Base;

namespace CalreLor.LuxService.Messages.Client
{
    public class SessionMessage : ClientMessage
    {
        public Guid Id { get; set; }
        public bool Started { get; set; }
    }
}
