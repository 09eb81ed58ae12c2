/*
 * Holds an in-memory list of fluorescence capture settings that callers add to, filter out by
 * predicate or clear, together with a settable fluorescence-support flag; the list itself is
 * exposed only as an enumeration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelmeRix.Models;

namespace WelmeRix.Configuration
{
    internal class ExperimentConfigManager
    {
        private readonly IList<FluoChannelModel> _captureSettings = new List<FluoChannelModel>();

        public IEnumerable<FluoChannelModel> CaptureSettings => _captureSettings;
        public bool IsFluoSupported { get; set; }

        public void AddCaptureSettings(FluoChannelModel settings)
        {
            _captureSettings.Add(settings);
        }

        /// <summary>
        /// Matches are copied with ToList before removal, because removing from the list while the
        /// Where query is still enumerating it would throw; a settings object listed twice is
        /// removed both times.
        /// </summary>
        public void RemoveCaptureSettings(Func<FluoChannelModel, bool> predicate)
        {
            _captureSettings
                .Where(predicate)
                .ToList()
                .ForEach(settings => _captureSettings.Remove(settings));
        }

        public void ClearCaptureSettings()
        {
            _captureSettings.Clear();
        }
    }
}
