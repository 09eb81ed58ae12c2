/*
 * Screen that shows the server's web page for setting up an online experiment in an embedded
 * browser and reacts to the answers the page sends back. The constructor points the browser at the
 * licence-entry page when the server is unlicensed, and otherwise at a start URL built from the
 * configured capture channels. OnNewBrowserReturn handles three answers: it logs out, resumes
 * browsing after a licence is accepted, or reads the experiment description from a page variable
 * and starts an online experiment. A logout handler is attached on first activation and detached
 * on close, and it always ends on the live view.
 */
using System;
using System.Collections.Generic;
using Caliburn.Micro;
using CalreLor.Device.Interfaces;
using CalreLor.LuxLogic.Experiments;
using CalreLor.LuxLogic.Experiments.Interfaces;
using CalreLor.LuxLogic.ServerAccess.Interfaces;
using CalreLor.LuxLogic.ServerAccess.JsonObjects;
using WelmeRix.Configuration;
using WelmeRix.ViewModels.Interfaces;
using WelmeRix.Views;
using Logging.Interfaces;
using Util;
using System.Linq;
using System.Threading.Tasks;
using CalreLor.Device.Core.Enums;
using WelmeRix.Helpers;
using WelmeRix.Models;
using Newtonsoft.Json;

namespace WelmeRix.ViewModels
{
    internal class NewProjectViewModel : BrowserViewModelBase
    {
        private const string ExperimentDataFromPageVariableName = "data";

        private readonly ILogger _logger;
        private readonly ILuxNavigationService _navigationService;
        private readonly IServerWrapperLux _server;
        private readonly IExperimentManager _experimentManager;
        private readonly ExperimentConfigManager _experimentConfigManager;
        private readonly IApplicationInformation _applicationInformation;
        private readonly IReactiveDevice _device;
        private bool _isInitialized;

        public NewProjectViewModel(IReactiveDevice device, ILuxNavigationService navigationService, IWaitFeedback waitFeedback, IServerWrapperLux server, IExperimentManager experimentManager, ExperimentConfigManager experimentConfigManager, IApplicationInformation applicationInformation, ILogger logger)
            : base(navigationService, waitFeedback, logger)
        {
            _device = device;
            _navigationService = navigationService ?? throw new ArgumentNullException(nameof(navigationService));
            _server = server ?? throw new ArgumentNullException(nameof(server));
            _experimentManager = experimentManager ?? throw new ArgumentNullException(nameof(experimentManager));
            _experimentConfigManager = experimentConfigManager ?? throw new ArgumentNullException(nameof(experimentConfigManager));
            _applicationInformation = applicationInformation ?? throw new ArgumentNullException(nameof(applicationInformation));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            if (!server.IsLicensed)
                TargetUrl = server.GetEnterLicenseAddress();
            else
                TargetUrl = GetProjectStartUrl()?.AbsoluteUri ?? string.Empty;
        }

        protected override void OnViewLoaded(object view)
        {
            // Without the expected view type there is no browser to attach, so the screen leaves
            // for live view.
            if (!(view is NewProjectView newProjectView))
            {
                _navigationService.NavigateToViewModel<LiveViewModel>();
                base.OnViewLoaded(view);
                return;
            }

            SetBrowser(newProjectView.Browser);
            base.OnViewLoaded(view);
        }

        protected override void OnPageFail()
        {
            // A failed page load logs the user out before showing the not-found screen.
            _logger.Warn("Script fail");
            TriggerLogOut();
            _navigationService.NavigateToViewModel<Browser404ViewModel>();
        }

        protected override async Task OnNewBrowserReturn()
        {
            // Answers are compared case-insensitively; anything unrecognised is ignored.
            if (string.IsNullOrEmpty(BrowserAnswer))
                return;

            if (BrowserAnswer.Equals("LOGOUT", StringComparison.InvariantCultureIgnoreCase))
                TriggerLogOut();
            else if (BrowserAnswer.Equals("START_NEW_PROJECT", StringComparison.InvariantCultureIgnoreCase))
            {
                try
                {
                    // Page data, when present, wins for each field through ??; server project
                    // details are fetched only when the page gave none. Without page data the
                    // secret is Guid.Empty and the type None.
                    var experimentData = await GetExperimentDataFromPage();

                    var projectDetails = experimentData == null
                        ? _server.GetProjectDetails(string.Empty)
                        : default;

                    // Units differ by source: the page supplies seconds and the stored setting
                    // minutes, so 3600 from the page and 60 from settings both give one hour.
                    var autoStopTimeSpan = experimentData != null
                        ? TimeSpan.FromSeconds(experimentData.AutoStopInSeconds)
                        : TimeSpan.FromMinutes(_applicationInformation.GetAutoStop());

                    var projectSettings = new ExperimentSettings(
                        experimentData?.ExperimentId ?? projectDetails.ExperimentId,
                        experimentData?.Name ?? projectDetails.Name,
                        TimeSpan.FromSeconds(experimentData?.SnapshotIntervalInSeconds ?? projectDetails.SnapshotIntervalInSeconds),
                        autoStopTimeSpan,
                        experimentData?.ExperimentSecret ?? Guid.Empty,
                        _experimentConfigManager.CaptureSettings.Select(x => x.ToCameraSettings(_device.DeviceMetadata)),
                        experimentData?.Lux3ExperimentType ?? Lux3ExperimentType.None);

                    if (_experimentManager.StartOnline(projectSettings))
                        _navigationService.NavigateToViewModel<SleepViewModel>();
                    else
                        _navigationService.NavigateToViewModel<LiveViewModel>();
                }
                catch (Exception ex)
                {
                    // Any failure while reading the page or starting, including JSON that cannot
                    // be parsed, is logged and the user is returned to live view.
                    _logger.Error(ex, "Error starting new Online experiment.");
                    _navigationService.NavigateToViewModel<LiveViewModel>();
                }

            }
            else if (BrowserAnswer.Equals("JS_LICENSEKEY_ACCEPTED", StringComparison.InvariantCultureIgnoreCase))
            {
                // The licence state is read again from the server; only if it is now licensed does
                // browsing move to the start page, and a null start URL leaves the page as it is.
                if (_server.IsLicensed)
                {
                    _logger.Info("Accepted license added to main model: navigating to new experiment view");
                    var target = GetProjectStartUrl();

                    if (target != null)
                        StartBrowsing(target.AbsoluteUri);
                }
                else
                    _navigationService.NavigateToViewModel<LiveViewModel>();
            }
        }

        protected override void OnActivate()
        {
            // The guard stops repeated activations from attaching the logout handler more than
            // once; it is reset only on close, together with detaching.
            if (!_isInitialized)
            {
                HandleLogOut += ClearCacheAndLeavePage;
                _isInitialized = true;
            }

            base.OnActivate();
        }

        protected override void OnDeactivate(bool close)
        {
            if (close)
            {
                HandleLogOut -= ClearCacheAndLeavePage;
                _isInitialized = false;
            }

            base.OnDeactivate(close);
        }

        private void ClearCacheAndLeavePage()
        {
            try
            {
                // Navigation sits in finally, so the user leaves the page whether or not cookie
                // deletion succeeds.
                DeleteCookies();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error trying to delete cef cookies.");
            }
            finally
            {
                _navigationService.NavigateToViewModel<LiveViewModel>();
            }
        }

        private Uri GetProjectStartUrl()
        {
            // Each capture setting becomes one JSON channel object; without fluorescence support a
            // single Bf channel with zero exposure, gain, gamma and brightness is sent instead.
            var jsonProjectSettings = _experimentConfigManager
                .CaptureSettings
                .Select(setting => JsonFactory.GetFluoChannelObject(setting.LedChannel, setting.Exposure, setting.Gain, setting.Gamma, setting.Brightness));

            IEnumerable<JsonFluoChannel> jsonFluoChannels;
            if (_experimentConfigManager.IsFluoSupported)
            {
                jsonFluoChannels = jsonProjectSettings;
            }
            else
            {
                jsonFluoChannels = new JsonFluoChannel[]
                {
                    JsonFactory.GetFluoChannelObject(LedChannel.Bf, 0, 0, 0, 0)
                };
            }

            return _server.GetStartProjectAddress(jsonFluoChannels);
        }

        private async Task<StartExperimentCloudDataModel> GetExperimentDataFromPage()
        {
            var experimentData = await GetJsVariableContent(ExperimentDataFromPageVariableName);

            // Missing or empty variable content yields null, which sends the caller down the
            // server-details fallback.
            return experimentData != null && !string.IsNullOrEmpty(experimentData) ? JsonConvert.DeserializeObject<StartExperimentCloudDataModel>(experimentData) : null; 
        }
    }
}
