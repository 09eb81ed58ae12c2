/*
 * Signals a taken snapshot as SNAPSHOT_TAKEN; adds no fields of its own.
 */
using CalreLor.LuxService.Messages.Server.Base;

namespace CalreLor.LuxService.Messages.Server
{
    [MessageInfo("SNAPSHOT_TAKEN")]
    public sealed class SnapshotTakenMessage : DeviceServerMessage
    {
    }
}
