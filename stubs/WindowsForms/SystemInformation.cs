// Stand-in for System.Windows.Forms.SystemInformation.PowerStatus (Windows only). Reads whether mains
// power is online from a Linux power-supply folder: the environment variable CALRELOR_POWER_SUPPLY,
// default /sys/class/power_supply. Each entry's "type" file says Mains/USB/Battery, its "online" file 1 or 0.
using System;
using System.IO;
using System.Linq;

namespace System.Windows.Forms
{
    public enum PowerLineStatus
    {
        Offline = 0,
        Online = 1,
        Unknown = 255
    }

    public class PowerStatus
    {
        internal PowerStatus(PowerLineStatus powerLineStatus) => PowerLineStatus = powerLineStatus;

        public PowerLineStatus PowerLineStatus { get; }
    }

    public static class SystemInformation
    {
        public static PowerStatus PowerStatus => new PowerStatus(ReadPowerLineStatus());

        private static PowerLineStatus ReadPowerLineStatus()
        {
            var folder = Environment.GetEnvironmentVariable("CALRELOR_POWER_SUPPLY");
            if (string.IsNullOrEmpty(folder))
            {
                folder = "/sys/class/power_supply";
            }
            var lines = Directory.Exists(folder)
                ? Directory.GetDirectories(folder)
                    .Where(d => File.Exists(Path.Combine(d, "online")) && ReadFile(d, "type") != "Battery")
                    .Select(d => ReadFile(d, "online"))
                    .ToList()
                : new System.Collections.Generic.List<string>();
            if (lines.Count == 0)
            {
                return PowerLineStatus.Unknown;
            }
            return lines.Contains("1") ? PowerLineStatus.Online : PowerLineStatus.Offline;
        }

        private static string ReadFile(string folder, string name)
        {
            var path = Path.Combine(folder, name);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : string.Empty;
        }
    }
}
