/*
 * Shows the running experiment's name and elapsed time, and lets the user stop the experiment
 * through a confirmation panel. The constructor subscribes to the experiment manager's state
 * stream on the UI dispatcher. An active state starts a timer that refreshes the elapsed time and
 * sets the name and the offline flag. An inactive state stops the project on the server if it was
 * online, clears the fluorescence capture configuration, and navigates to LiveViewModel. The stop
 * methods only toggle the panel or call the manager's Stop; leaving the view happens in the state
 * subscription.
 */
using System;
using System.Globalization;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using CalreLor.Device.Interfaces;
using CalreLor.LuxLogic.Experiments;
using CalreLor.LuxLogic.Experiments.Interfaces;
using CalreLor.LuxLogic.Files;
using CalreLor.LuxLogic.Files.Interfaces;
using CalreLor.LuxLogic.ServerAccess.Interfaces;
using WelmeRix.Configuration;
using WelmeRix.ViewModels.Interfaces;
using Logging.Interfaces;
using NetworkAnalytics.Interfaces;
using ServerAccess;
using ServerAccess.Interfaces;
using Util;

namespace WelmeRix.ViewModels
{
    /// <summary>
    /// View model which handles the live view while an experiment is running
    /// </summary>
    /// <seealso cref="LiveViewModelBase" />
    internal class LiveRecordingViewModel : LiveViewModelBase
    {
        private readonly IExperimentManager _experimentManager;
        private bool _stopProjectConfirmationPanelIsVisible;
        private string _activeProjectName = string.Empty;
        private string _activeProjectRunningTimeString = string.Empty;

        public LiveRecordingViewModel(
            ILuxNavigationService navigationService,
            IHostConfig hostConfig,
            IWaitFeedback waitFeedback,
            IExperimentManager experimentManager,
            IServerWrapperLux server,
            IReactiveDevice device,
            IInternetConnectionStatusProvider connectionStatusProvider,
            ExperimentConfigManager experimentConfigManager,
            IApplicationInformation applicationInformation,
            ISettingsManager settingsManager,
            ILogger logger)
            : base(
                navigationService,
                hostConfig,
                waitFeedback,
                device,
                experimentManager,
                connectionStatusProvider,
                applicationInformation,
                logger)
        {
            _experimentManager = experimentManager ?? throw new ArgumentNullException(nameof(experimentManager));
            if (experimentConfigManager == null)
                throw new ArgumentNullException(nameof(experimentConfigManager));
            // DispatcherScheduler.Current belongs to the thread that runs the constructor, so
            // state handling and timer ticks run on that thread's dispatcher.
            var uiScheduler = DispatcherScheduler.Current;
            Subscriptions.Add(_experimentManager.ExperimentState.ObserveOn(uiScheduler).Subscribe(
                state =>
                {
                    if (state.IsActive)
                    {
                        // The first tick comes after half a second, then one every second. Each
                        // active state adds its own timer to Subscriptions, measured from that
                        // state's StartedAt. The format produces, for example, "d01:h02:m03:s04"
                        // for 1 day, 2 hours, 3 minutes and 4 seconds.
                        Subscriptions.Add(Observable.Timer(TimeSpan.FromSeconds(0.5), TimeSpan.FromSeconds(1))
                            .ObserveOn(uiScheduler)
                            .Subscribe(
                                _ => ActiveProjectRunningTimeString = DateTimeOffset.UtcNow.Subtract(state.StartedAt)
                                    .ToString(@"\ddd\:\hhh\:\mmm\:\sss", CultureInfo.InvariantCulture)));
                        SetProjectNameString(state.Name);
                        IsExperimentOffline = !state.IsOnline;
                    }
                    else
                    {
                        // Only an online project is stopped on the server. The offline flag then
                        // follows the host's configured environment.
                        if (state.IsOnline) server.StopProject(state.ExperimentId, state.SerialNumber);
                        IsExperimentOffline = hostConfig.Environment == ServerEnvironment.Offline;
                        // The fluorescence channel selection is cleared both in memory and in the
                        // saved settings for this serial number before navigating away.
                        experimentConfigManager.ClearCaptureSettings();
                        settingsManager.ChangeSettingsAndSave(stg => { stg.FluoConfigValues = string.Empty; },
                            state.SerialNumber);
                        NavigationService.NavigateToViewModel<LiveViewModel>();
                    }
                }));
        }

        public string StopExperimentButtonText => "Stop experiment";

        public string StopExperimentConfirmationText => "Do you want to end the current experiment?";

        public bool StopProjectConfirmationPanelIsVisible
        {
            get => _stopProjectConfirmationPanelIsVisible;
            set
            {
                if (value == _stopProjectConfirmationPanelIsVisible)
                    return;

                _stopProjectConfirmationPanelIsVisible = value;
                NotifyOfPropertyChange(nameof(StopProjectConfirmationPanelIsVisible));
            }
        }

        public string ActiveProjectName
        {
            get => _activeProjectName;
            set
            {
                if (value == _activeProjectName)
                    return;
                _activeProjectName = value;
                NotifyOfPropertyChange(nameof(ActiveProjectName));
            }
        }

        public string ActiveProjectRunningTimeString
        {
            get => _activeProjectRunningTimeString;
            set
            {
                if (value == _activeProjectRunningTimeString)
                    return;
                _activeProjectRunningTimeString = value;
                NotifyOfPropertyChange(nameof(ActiveProjectRunningTimeString));
            }
        }

        public void StopProject()
        {
            // Toggles the panel, so a second call hides it again.
            StopProjectConfirmationPanelIsVisible = !StopProjectConfirmationPanelIsVisible;
        }

        public void ProjectStopConfirm()
        {
            // The panel is not hidden here. Navigation away happens in the state subscription once
            // an inactive state arrives.
            _experimentManager.Stop();
        }

        public void ProjectStopCancel()
        {
            StopProjectConfirmationPanelIsVisible = false;
        }

        private void SetProjectNameString(string projectName)
        {
            // Names of 100 or more characters are cut to the first 100 plus "...", so a
            // 120-character name becomes 103 characters. Each underscore is then doubled; for
            // example, "run_1" becomes "run__1".
            ActiveProjectName = (projectName.Length < 100
                ? projectName
                : projectName.Substring(0, 100) + "...").Replace("_", "__");
        }
    }
}
