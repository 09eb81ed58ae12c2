using System.Reactive.Linq;
using CalreLor.Camera.Settings;
using CalreLor.Device.Core.Enums;
using CalreLor.Device.Interfaces;
using CalreLor.LuxLogic.Experiments.Interfaces;
using CalreLor.LuxLogic.Files.Interfaces;
using CalreLor.LuxLogic.ServerAccess.JsonObjects;
using ImageProcessing;
using Logging.Interfaces;

namespace CalreLor.LuxLogic.Experiments
{
    /// <summary>
    /// Runs the experiments of the claimed device: each channel's setting is applied, keeping the
    /// device's current mode and image size, before its snapshot is taken.
    /// </summary>
    public class ExperimentManager : ExperimentManagerBase<CameraSettings>, IExperimentManager
    {
        private readonly IReactiveDevice _device;

        public ExperimentManager(IReactiveDevice device, ISnapshotManager snapshotManager, ILogger logger)
            : base(snapshotManager, logger)
        {
            _device = device;
        }

        public bool StartOnline(ExperimentSettings settings) => Start(settings, true);

        public bool StartOffline(ExperimentSettings settings) => Start(settings, false);

        protected override string SerialNumber => _device.DeviceMetadata.DeviceRef.Serial;

        protected override CameraSettings CurrentChannel => _device.CurrentCameraSetting.Take(1).Wait();

        protected override void ApplyChannel(CameraSettings channel)
        {
            var current = CurrentChannel;
            _device.SetNewSettings(channel.With(mode: current.Mode, imageSize: current.ImageSize));
        }

        protected override CameraImage TakeSnapshot() => _device.GetSnapshot(SnapType.Experiment).Result;

        protected override string GetChannelName(CameraSettings channel) =>
            channel == null ? base.GetChannelName(channel) : JsonFactory.ChannelName(channel.LedChannel);
    }
}
