// Stand-in for the cloud service that ServerWrapperLux talks to. It keeps everything in the folder that
// CALRELOR_CLOUD_FOLDER names (default CalreLor/Cloud under the local application data): a project is a
// file projects/<id>.json, stops and uploads go to experiments/<id>/. Its licence check always refuses.
using System;
using System.Collections.Generic;
using System.IO;
using CalreLor.LuxLogic.ServerAccess.Interfaces;
using CalreLor.LuxLogic.ServerAccess.JsonObjects;
using Logging.Interfaces;
using Newtonsoft.Json;
using ServerAccess.Interfaces;

namespace CalreLor.LuxLogic.ServerAccess
{
    public class ServerWrapperLux : IServerWrapperLux
    {
        private readonly IHostConfig _hostConfig;
        private readonly ILogger _logger;

        public ServerWrapperLux(IHostConfig hostConfig, ILogger logger)
        {
            _hostConfig = hostConfig;
            _logger = logger;
        }

        public static string Folder
            => Environment.GetEnvironmentVariable("CALRELOR_CLOUD_FOLDER")
               ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalreLor", "Cloud");

        public bool IsLicensed => false;

        public string GetEnterLicenseAddress() => new Uri(new Uri(_hostConfig.Url), "license").AbsoluteUri;

        public Uri GetStartProjectAddress(IEnumerable<JsonFluoChannel> channels)
            => new Uri(new Uri(_hostConfig.Url), "project/new?channels=" + Uri.EscapeDataString(JsonConvert.SerializeObject(channels)));

        public ProjectDetails GetProjectDetails(string experimentId)
        {
            var path = Guid.TryParse(experimentId, out var id) ? Path.Combine(Folder, "projects", id + ".json") : null;
            if (path == null || !File.Exists(path))
            {
                throw new KeyNotFoundException($"The cloud holds no project '{experimentId}'");
            }

            var project = JsonConvert.DeserializeObject<ProjectDetails>(File.ReadAllText(path));
            project.ExperimentId = id;
            return project;
        }

        public void StopProject(Guid experimentId, string serialNumber)
        {
            File.AppendAllText(Path.Combine(ExperimentFolder(experimentId), "stopped.txt"),
                $"{DateTimeOffset.UtcNow:o} {serialNumber}{Environment.NewLine}");
            _logger.Info($"Project {experimentId} stopped on {serialNumber}");
        }

        public void UploadSnapshot(Guid experimentId, Guid experimentSecret, string filePath)
            => File.Copy(filePath, Path.Combine(ExperimentFolder(experimentId), Path.GetFileName(filePath)), true);

        private static string ExperimentFolder(Guid experimentId)
            => Directory.CreateDirectory(Path.Combine(Folder, "experiments", experimentId.ToString())).FullName;
    }
}
