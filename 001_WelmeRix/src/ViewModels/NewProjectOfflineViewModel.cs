/*
 * Form for starting an experiment without a server connection. Two pick lists choose the snapshot
 * interval in seconds and the automatic stop in minutes, and the name field is cleaned of
 * punctuation as it is typed. The constructor fills and preselects both lists from stored
 * application settings, adding a custom entry when a stored value matches none. Start turns the
 * choices into ExperimentSettings with empty identifiers and the configured capture channels, then
 * asks the experiment manager to start offline. It navigates to the sleep screen on success and
 * back to live view otherwise.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Caliburn.Micro;
using CalreLor.Device.Interfaces;
using CalreLor.LuxLogic.Experiments;
using CalreLor.LuxLogic.Experiments.Interfaces;
using WelmeRix.Configuration;
using WelmeRix.Helpers;
using WelmeRix.Models;
using WelmeRix.ViewModels.Interfaces;
using Logging.Interfaces;
using Util;

namespace WelmeRix.ViewModels
{
    internal class NewProjectOfflineViewModel : Screen
    {
        private readonly ILuxNavigationService _navigationService;
        private readonly IExperimentManager _experimentManager;
        private readonly ExperimentConfigManager _experimentConfigManager;
        private readonly IApplicationInformation _applicationInformation;
        private readonly IReactiveDevice _device;

        private ObservableCollection<PickItem<int>> _intervalList;
        private ObservableCollection<PickItem<int>> _autoStopList;
        private PickItem<int> _selectedInterval;
        private PickItem<int> _selectedAutoStop;

        private bool _canStart;
        private string _projectName = string.Empty;

        public NewProjectOfflineViewModel(IReactiveDevice device, ILuxNavigationService navigationService, IExperimentManager experimentManager, ExperimentConfigManager experimentConfigManager, IApplicationInformation applicationInformation)
        {
            _device = device;
            _navigationService = navigationService;
            _experimentManager = experimentManager ?? throw new ArgumentNullException(nameof(experimentManager));
            _experimentConfigManager = experimentConfigManager ?? throw new ArgumentNullException(nameof(experimentConfigManager));
            _applicationInformation = applicationInformation ?? throw new ArgumentNullException(nameof(applicationInformation));

            // Both fluorescence elements follow the same config flag and stay fixed for the
            // lifetime of the screen.
            FluoLabelIsVisible = experimentConfigManager.IsFluoSupported;
            FluoChannelsIsVisible = experimentConfigManager.IsFluoSupported;

            _intervalList = new ObservableCollection<PickItem<int>>();
            _autoStopList = new ObservableCollection<PickItem<int>>();
            // Runs in the constructor, so the lists and selections are ready before the view
            // binds.
            InitComboBoxes();
        }

        public string OfflineExperimentTitleText => "New offline experiment";
        public string OfflineExperimentNameText => "Experiment name";

        public ObservableCollection<PickItem<int>> IntervalList
        {
            get => _intervalList;
            set
            {
                if (value != _intervalList)
                {
                    _intervalList = value;
                    NotifyOfPropertyChange("IntervalList");
                }
            }
        }

        public ObservableCollection<PickItem<int>> AutoStopList
        {
            get => _autoStopList;
            set
            {
                if (value != _autoStopList)
                {
                    _autoStopList = value;
                    NotifyOfPropertyChange("AutoStopList");
                }
            }
        }

        public PickItem<int> SelectedInterval
        {
            get => _selectedInterval;
            set
            {
                if (value != _selectedInterval)
                {
                    _selectedInterval = value;
                    NotifyOfPropertyChange("SelectedInterval");
                }
            }
        }

        public PickItem<int> SelectedAutoStop
        {
            get => _selectedAutoStop;
            set
            {
                if (value != _selectedAutoStop)
                {
                    _selectedAutoStop = value;
                    NotifyOfPropertyChange("SelectedAutoStop");
                }
            }
        }

        public bool FluoLabelIsVisible { get; }
        public bool FluoChannelsIsVisible { get; }
        /// <summary>
        /// Read from the config manager on each access, so it reflects the channels at binding
        /// time, and Start reads the same source.
        /// </summary>
        public IEnumerable<FluoChannelModel> FluoChannels => _experimentConfigManager.CaptureSettings;

        public bool CanStart
        {
            get => _canStart;
            set
            {
                if (_canStart != value)
                {
                    _canStart = value;
                    NotifyOfPropertyChange("CanStart");
                }
            }
        }
        
        public string ProjectName
        {
            get => _projectName;
            set
            {
                // The comparison uses the raw input, but the sanitized text is what gets stored:
                // typing "a.b/c" stores "abc". CanStart follows the sanitized text, so a name made
                // only of removed characters leaves Start disabled.
                if (value != _projectName)
                {
                    _projectName = RemoveUnallowedCharacters(value);
                    NotifyOfPropertyChange("ProjectName");
                    CanStart = !string.IsNullOrEmpty(ProjectName);
                }
            }
        }

        public void Keyboard()
        {
            WelmeRix.Helpers.Keyboard.OpenOsk();
        }

        public void Start()
        {
            // Without both selections nothing is started and the user is returned to live view.
            if (SelectedInterval == null || SelectedAutoStop == null)
            {
                _navigationService.NavigateToViewModel<LiveViewModel>();
                return;
            }

            // Interval values are seconds and auto-stop values minutes, matching the two lists;
            // the "No automatic stop" entry gives TimeSpan.Zero. Offline runs get Guid.Empty for
            // both identifiers and no experiment type.
            var projectSettings = new ExperimentSettings(
                Guid.Empty,
                FormatProjectName(ProjectName),
                TimeSpan.FromSeconds(SelectedInterval.Value),
                TimeSpan.FromMinutes(SelectedAutoStop.Value),
                Guid.Empty,
                _experimentConfigManager.CaptureSettings.Select(x => x.ToCameraSettings(_device.DeviceMetadata)),
                Lux3ExperimentType.None);

            if (_experimentManager.StartOffline(projectSettings))
                _navigationService.NavigateToViewModel<SleepViewModel>();
            else
                _navigationService.NavigateToViewModel<LiveViewModel>();
        }

        public void Cancel()
        {
            _navigationService.NavigateToViewModel<LiveViewModel>();
        }

        private void InitComboBoxes()
        {
            IntervalList = new ObservableCollection<PickItem<int>>
            {
                new PickItem<int>("10 seconds", 10),
                new PickItem<int>("30 seconds", 30),
                new PickItem<int>("1 minute", 60),
                new PickItem<int>("2 minutes", 120),
                new PickItem<int>("5 minutes", 300),
                new PickItem<int>("7.5 minutes", 450),
                new PickItem<int>("10 minutes", 600),
                new PickItem<int>("15 minutes", 900),
                new PickItem<int>("30 minutes", 1800),
                new PickItem<int>("60 minutes", 3600),
            };

            // A stored interval that matches no entry and is positive is put first as a custom
            // entry: 45 gives "45 seconds" and 1 gives "1 second". Zero or negative falls back to
            // index 4, the 300-second entry; insertion happens only in the other branch, so that
            // index is unaffected.
            var interval = _applicationInformation.GetInterval();
            SelectedInterval = IntervalList.FirstOrDefault(a => a.Value == interval);

            if (SelectedInterval == null)
            {
                if (interval > 0)
                {
                    var pickItem = new PickItem<int>($"{interval} second{(interval != 1 ? "s" : string.Empty)}", interval);
                    IntervalList.Insert(0, pickItem);
                    SelectedInterval = pickItem;
                }
                else
                    SelectedInterval = IntervalList[4];
            }

            AutoStopList = new ObservableCollection<PickItem<int>>
            {
                new PickItem<int>("No automatic stop", 0),
                new PickItem<int>("1 hour", 60),
                new PickItem<int>("4 hours", 240),
                new PickItem<int>("10 hours", 600),
                new PickItem<int>("24 hours", 1440),
                new PickItem<int>("48 hours", 2880),
            };

            // A custom auto-stop value goes at index 1, just after "No automatic stop", labelled
            // in minutes: 90 gives "90 minutes". Since 0 already matches the first entry, the
            // fallback to First is reached only for negative values.
            var autoStop = _applicationInformation.GetAutoStop();
            SelectedAutoStop = AutoStopList.FirstOrDefault(a => a.Value == autoStop);

            if (SelectedAutoStop == null)
            {
                if (autoStop > 0)
                {
                    var pickItem = new PickItem<int>($"{autoStop} minute{(autoStop != 1 ? "s" : string.Empty)}", autoStop);
                    AutoStopList.Insert(1, pickItem);
                    SelectedAutoStop = pickItem;
                }
                else
                    SelectedAutoStop = AutoStopList.First();
            }

            // _projectName already holds string.Empty, so this assignment changes nothing and
            // CanStart keeps its default of false.
            ProjectName = string.Empty;
        }

        private string RemoveUnallowedCharacters(string name)
        {
            // Runs of the listed punctuation are deleted rather than replaced, so "a..b" becomes
            // "ab"; letters, digits, spaces, hyphens and underscores pass through.
            const string pattern = @"[.,!@#$%^&*<>?/\':;|`~]+";
            var regexp = new Regex(pattern);
            return regexp.Replace(name, string.Empty);
        }

        private string FormatProjectName(string name)
        {
            // Prefixes local time formatted with the invariant culture and appends " (OFFLINE)",
            // then doubles every underscore, including any typed into the name. At 9:05 the name
            // run_1 yields a result ending "__9-05__run__1 (OFFLINE)".
            return (DateTime.Now.ToString("yyyy-MM-dd_H-mm_", CultureInfo.InvariantCulture) + name + " (OFFLINE)").Replace("_","__");
        }
    }
}
