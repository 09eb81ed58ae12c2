using System;
using System.Collections.Generic;
using CalreLor.LuxLogic.ServerAccess.JsonObjects;

namespace CalreLor.LuxLogic.ServerAccess
{
    public class ProjectDetails
    {
        public Guid ExperimentId { get; set; }
        public string Name { get; set; }
        public int SnapshotIntervalInSeconds { get; set; }
    }
}

namespace CalreLor.LuxLogic.ServerAccess.JsonObjects
{
    /// <summary>One channel's camera setting as the cloud takes it.</summary>
    public class JsonFluoChannel
    {
        public string Channel { get; set; }
        public double Exposure { get; set; }
        public int Gain { get; set; }
        public double Gamma { get; set; }
        public int Brightness { get; set; }
    }
}

namespace CalreLor.LuxLogic.ServerAccess.Interfaces
{
    /// <summary>The cloud service: licence, projects, their stop and the upload of their snapshots.</summary>
    public interface IServerWrapperLux
    {
        bool IsLicensed { get; }
        string GetEnterLicenseAddress();
        Uri GetStartProjectAddress(IEnumerable<JsonFluoChannel> channels);

        /// <summary>Throws when the cloud holds no project with this id.</summary>
        ProjectDetails GetProjectDetails(string experimentId);

        void StopProject(Guid experimentId, string serialNumber);
        void UploadSnapshot(Guid experimentId, Guid experimentSecret, string filePath);
    }
}
