/*
 * Client request tagged EXPERIMENT for one device, with Action expected to hold the START or STOP
 * constant. ExperimentChannels is a struct, so reading Channels returns a copy, and a change needs
 * a whole new value assigned. All its flags default to false.
 */
using CalreLor.LuxLogic.Experiments;
using CalreLor.LuxService.Messages.Client.Base;

namespace CalreLor.LuxService.Messages.Client
{
    public struct ExperimentChannels
    {
        public bool Brightfield { get; set; }
        public bool Red { get; set; }
        public bool Green { get; set; }
    }

    [MessageInfo("EXPERIMENT")]
    public sealed class ExperimentMessage : DeviceClientMessage
    {
        public const string ActionTypeStart = "START";
        public const string ActionTypeStop = "STOP";

        public string Action { get; set; } = string.Empty;
        public string ExperimentId { get; set; } = string.Empty;
        public int SnapshotInterval { get; set; }
        public int AutoStopTime { get; set; }
        public string Name { get; set; } = string.Empty;
        public ExperimentChannels Channels { get; set; }
        public string SasToken { get; set; } = string.Empty;
        public Lux3ExperimentType ExperimentType { get; set; }
    }
}
