using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Xml.Serialization;
using CalreLor.LuxLogic.Experiments;
using CalreLor.LuxLogic.Files.Interfaces;
using CalreLor.LuxLogic.ServerAccess.Interfaces;
using ImageProcessing;
using Logging.Interfaces;

namespace CalreLor.LuxLogic.Files.Interfaces
{
    public interface IFileSaver
    {
        /// <summary>Saves the image as a JPEG file in the image folder and returns its path.</summary>
        string SaveManualSnapshot(CameraImage image);

        /// <summary>Saves the image as a JPEG file in a subfolder of the image folder and returns its path.</summary>
        string SaveExperimentSnapshot(CameraImage image, string experimentFolder, string fileName);
    }

    public interface ISettingsManager
    {
        /// <summary>The device's settings, new ones when none were saved.</summary>
        LuxDeviceSettings LoadSettings(string serialNumber);

        void ChangeSettingsAndSave(Action<LuxDeviceSettings> change, string serialNumber);
    }

    public interface ISnapshotManager
    {
        /// <summary>The path of each saved experiment snapshot.</summary>
        IObservable<string> SnapshotSaved { get; }

        /// <summary>How many snapshots wait for their upload; replays the current count.</summary>
        IObservable<int> QueueLength { get; }

        /// <summary>Saves a snapshot under the experiment's folder and, when it is online, queues its upload.</summary>
        string SaveExperimentSnapshot(CameraImage image, ExperimentState experiment, Guid experimentSecret, string channelName);
    }
}

namespace CalreLor.LuxLogic.Files
{
    /// <summary>
    /// The programs' own data lie in the folder that CALRELOR_DATA_FOLDER names, by default
    /// CalreLor/Lux under the local application data.
    /// </summary>
    internal static class DataFolder
    {
        public static string Get(string subFolder)
            => Path.Combine(Environment.GetEnvironmentVariable("CALRELOR_DATA_FOLDER")
                            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalreLor", "Lux"),
                subFolder);

        public static string SafeName(string name)
            => new string((name ?? string.Empty).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
    }

    public class FileSaver : IFileSaver
    {
        private const double JpegQuality = 0.93;

        public static string ImageFolderPath => DataFolder.Get("Images");

        public string SaveManualSnapshot(CameraImage image)
            => Save(image, Path.Combine(ImageFolderPath, $"Snapshot_{DateTimeOffset.Now:yyyy-MM-dd_HH-mm-ss-fff}.jpg"));

        public string SaveExperimentSnapshot(CameraImage image, string experimentFolder, string fileName)
            => Save(image, Path.Combine(ImageFolderPath, DataFolder.SafeName(experimentFolder), DataFolder.SafeName(fileName)));

        private static string Save(CameraImage image, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var file = File.Create(path))
            {
                ImageSaver.SaveToMemoryStream(image, file, ImageProcessingFormat.JPEG, JpegQuality);
            }

            return path;
        }
    }

    public class LuxDeviceSettings
    {
        public bool IsFluoConfigEnabled { get; set; }

        /// <summary>The fluorescence channels' values as JSON.</summary>
        public string FluoConfigValues { get; set; }
    }

    /// <summary>Keeps each device's settings in a file named by its serial number.</summary>
    public class SettingsManager : ISettingsManager
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(LuxDeviceSettings));
        private readonly object _lock = new object();

        public LuxDeviceSettings LoadSettings(string serialNumber)
        {
            lock (_lock)
            {
                var path = PathOf(serialNumber);
                if (!File.Exists(path))
                {
                    return new LuxDeviceSettings();
                }

                using (var file = File.OpenRead(path))
                {
                    return (LuxDeviceSettings)Serializer.Deserialize(file);
                }
            }
        }

        public void ChangeSettingsAndSave(Action<LuxDeviceSettings> change, string serialNumber)
        {
            lock (_lock)
            {
                var settings = LoadSettings(serialNumber);
                change(settings);
                var path = PathOf(serialNumber);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (var file = File.Create(path))
                {
                    Serializer.Serialize(file, settings);
                }
            }
        }

        private static string PathOf(string serialNumber)
            => Path.Combine(DataFolder.Get("Settings"), DataFolder.SafeName(serialNumber) + ".xml");
    }

    /// <summary>
    /// Saves experiment snapshots through the file saver, in a folder per experiment, and uploads those of
    /// online experiments one after the other.
    /// </summary>
    public class SnapshotManager : ISnapshotManager, IDisposable
    {
        private readonly IFileSaver _fileSaver;
        private readonly IServerWrapperLux _server;
        private readonly ILogger _logger;
        private readonly Subject<string> _snapshotSaved = new Subject<string>();
        private readonly BehaviorSubject<int> _queueLength = new BehaviorSubject<int>(0);
        private readonly object _lock = new object();
        private Task _uploads = Task.CompletedTask;
        private int _waiting;

        public SnapshotManager(IFileSaver fileSaver, IServerWrapperLux server, ILogger logger)
        {
            _fileSaver = fileSaver;
            _server = server;
            _logger = logger;
        }

        public IObservable<string> SnapshotSaved => _snapshotSaved.AsObservable();
        public IObservable<int> QueueLength => _queueLength.AsObservable();

        public string SaveExperimentSnapshot(CameraImage image, ExperimentState experiment, Guid experimentSecret, string channelName)
        {
            var folder = $"{experiment.StartedAt.ToLocalTime():yyyy-MM-dd_HH-mm-ss}_{experiment.Name}";
            var path = _fileSaver.SaveExperimentSnapshot(image, folder, $"{DateTimeOffset.Now:yyyy-MM-dd_HH-mm-ss-fff}_{channelName}.jpg");
            _snapshotSaved.OnNext(path);
            if (experiment.IsOnline)
            {
                lock (_lock)
                {
                    _queueLength.OnNext(++_waiting);
                    _uploads = _uploads.ContinueWith(_ => Upload(experiment.ExperimentId, experimentSecret, path));
                }
            }

            return path;
        }

        private void Upload(Guid experimentId, Guid experimentSecret, string path)
        {
            try
            {
                _server.UploadSnapshot(experimentId, experimentSecret, path);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Upload of {path} failed");
            }
            finally
            {
                lock (_lock)
                {
                    _queueLength.OnNext(--_waiting);
                }
            }
        }

        public void Dispose()
        {
            _snapshotSaved.OnCompleted();
            _queueLength.OnCompleted();
        }
    }
}
