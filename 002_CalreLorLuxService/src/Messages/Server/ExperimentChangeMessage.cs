/*
 * Reports a device's experiment state as EXPERIMENT_CHANGE. It carries active and online flags and
 * the experiment type. Experiment id, start time and project id are strings that default to empty.
 */
using CalreLor.LuxLogic.Experiments;
using CalreLor.LuxService.Messages.Server.Base;

namespace CalreLor.LuxService.Messages.Server
{
    [MessageInfo("EXPERIMENT_CHANGE")]
    public sealed class ExperimentChangeMessage : DeviceServerMessage
    {
        public bool IsActive { get; set; }
        public bool IsOnline { get; set; }
        public Lux3ExperimentType ExperimentType { get; set; }
        public string ExperimentId { get; set; } = string.Empty;
        public string StartedAt { get; set; } = string.Empty;
        public string ProjectId { get; set; } = string.Empty;
    }
}
