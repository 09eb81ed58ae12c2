using System;
using System.Reactive.Linq;
using CalreLor.LuxLogic.Experiments.Interfaces;
using CalreLor.LuxLogic.Files.Interfaces;
using Device.Cameras.Settings;
using Device.Interfaces;
using ImageProcessing;
using Logging.Interfaces;

namespace CalreLor.LuxLogic.Experiments.Interfaces
{
    public interface IExperimentManager
    {
        IObservable<ExperimentState> ExperimentState { get; }
        IObservable<string> SnapshotSaved { get; }
        IObservable<int> QueueLength { get; }
        void StartOnline(ExperimentSettings settings);
        void StartOffline(ExperimentSettings settings);
        void Stop();
    }
}

namespace CalreLor.LuxLogic.Experiments
{
    /// <summary>
    /// Runs the experiments of one device: each snapshot sends the channel's settings to the device and
    /// takes its next frame.
    /// </summary>
    public class ExperimentManager : ExperimentManagerBase<CameraSettings>, IExperimentManager
    {
        private static readonly TimeSpan FrameTimeout = TimeSpan.FromSeconds(10);
        private readonly IReactiveDevice _device;

        public ExperimentManager(IReactiveDevice device, ISnapshotManager snapshotManager, ILogger logger)
            : base(snapshotManager, logger)
        {
            _device = device;
        }

        protected override string SerialNumber => _device.DeviceInfo.Where(info => info.IsValid).Take(1).Wait().SerialNumber;

        public void StartOnline(ExperimentSettings settings) => Start(settings, true);

        public void StartOffline(ExperimentSettings settings) => Start(settings, false);

        protected override CameraSettings CurrentChannel => _device.CurrentCameraSetting.Take(1).Wait();

        protected override void ApplyChannel(CameraSettings channel)
        {
            var current = CurrentChannel;
            _device.SetNewSettings(channel.With(mode: current.Mode, imageSize: current.ImageSize));
        }

        protected override CameraImage TakeSnapshot() =>
            _device.ImageStream.Where(image => image != null).Take(1).Timeout(FrameTimeout).Wait();

        protected override string GetChannelName(CameraSettings channel) => channel?.ColorChannel.ToString() ?? base.GetChannelName(channel);
    }
}
