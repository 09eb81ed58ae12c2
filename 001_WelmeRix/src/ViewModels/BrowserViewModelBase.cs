/*
 * Base for screens that host a ChromiumWebBrowser. It owns a BrowserCommunicator, turns that
 * communicator's event stream into calls on the UI thread, and drives the loading spinner and the
 * obscurer that hides the browser until a page loads. When the view loads, StartBrowsing
 * subscribes to PageFail, NewBrowserReturn and PageLoadSuccess and then opens TargetUrl, which a
 * derived class sets beforehand or passes in. SetBrowser hands the control to the communicator,
 * and derived classes implement the failure and return handlers. Closing the screen tears down the
 * subscriptions, the browser and the spinner.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using System.Windows;
using CefSharp.Wpf;
using Caliburn.Micro;
using WelmeRix.Browser;
using WelmeRix.Browser.Interfaces;
using WelmeRix.ViewModels.Interfaces;
using Logging.Interfaces;
using WelmeRix.Helpers;

namespace WelmeRix.ViewModels
{
    internal abstract class BrowserViewModelBase : Screen
    {
        private readonly ILogger _logger;
        private readonly IBrowserCommunicator _browserCommunicator;
        private readonly ILuxNavigationService _navigationService;
        private readonly IWaitFeedback _waitFeedback;
        private bool _browserObscurerIsVisible = true; // make the browser invisible in start-up


        protected CompositeDisposable Subscriptions { get; } = new CompositeDisposable();
        protected string TargetUrl { get; set; } = string.Empty;
        protected delegate void OnLogOut();
        /// <summary>
        /// The event is static, so every browser screen shares one subscriber list; TriggerLogOut
        /// on any instance reaches handlers registered through any other instance.
        /// </summary>
        protected static event OnLogOut HandleLogOut;

        protected BrowserViewModelBase(
            ILuxNavigationService navigationService, 
            IWaitFeedback waitFeedback,
            ILogger logger)
        {
            this._navigationService = navigationService ?? throw new ArgumentNullException(nameof(navigationService));
            this._waitFeedback = waitFeedback ?? throw new ArgumentNullException(nameof(waitFeedback));
            this._logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // Each screen builds its own communicator with the same logger rather than receiving
            // one by injection.
            this._browserCommunicator = new BrowserCommunicator(logger);
        }

        public bool BrowserObscurerIsVisible
        {
            get
            {
                return this._browserObscurerIsVisible;
            }
            set
            {
                if (value != this._browserObscurerIsVisible)
                {
                    this._browserObscurerIsVisible = value;
                    NotifyOfPropertyChange(nameof(BrowserObscurerIsVisible));
                }
            }
        }

        protected string BrowserAnswer => this._browserCommunicator.BrowserAnswer;
        protected abstract void OnPageFail();
        protected abstract Task OnNewBrowserReturn();

        public void Cancel()
        {
            NavigateAway();
        }

        public void Keyboard()
        {
            Helpers.Keyboard.OpenOsk();
        }

        protected void SetBrowser(ChromiumWebBrowser browser)
        {
            this._browserCommunicator.SetBrowser(browser);
        }

        protected void NavigateAway()
        {
            this._navigationService.NavigateToViewModel<LiveViewModel>();
        }

        protected Task<string> GetJsVariableContent(string variableName)
        {
            // Null and empty names are rejected before reaching the browser; the name is passed
            // unchanged to EvaluateScriptAsync, and the task yields whatever that script evaluates
            // to as a string.
            if (string.IsNullOrEmpty(variableName))
            {
                throw new ArgumentException("Argument variableName must be a non empty JavaScript variable identifier.", nameof(variableName));
            }
            return this._browserCommunicator.EvaluateScriptAsync(variableName);
        }

        protected override void OnViewLoaded(object view)
        {
            base.OnViewLoaded(view);
            // Passing an empty url keeps any TargetUrl a derived class already set; if none was
            // set, the communicator starts with an empty string.
            StartBrowsing("");
        }

        protected void StartBrowsing(string url = "")
        {
            _logger.Info("Start browsing");
            if (!string.IsNullOrEmpty(url))
            {
                TargetUrl = url;
            }

            // Captured once, so every handler below runs on the UI thread even when the
            // communicator raises its events on another thread.
            System.Windows.Threading.Dispatcher uiDispatcher = Application.Current.Dispatcher;

            // Events
            Subscriptions.Add(this._browserCommunicator.Events.Where(e => e == BrowserEvent.PageFail)
                .ObserveOn(uiDispatcher)
                .Subscribe(_ => OnPageFail()));

            Subscriptions.Add(this._browserCommunicator.Events.Where(e => e == BrowserEvent.NewBrowserReturn)
                .ObserveOn(uiDispatcher)
                .Subscribe(_ => OnNewBrowserReturn()));

            Subscriptions.Add(
                this._browserCommunicator.Events
                    .Where(e => e == BrowserEvent.PageLoadSuccess)
                    .ObserveOn(uiDispatcher)
                    .Subscribe(_ => OnPageLoadSuccess()));

            // The subscriptions are in place before browsing starts, so early events are not
            // missed; the spinner started here is stopped by OnPageLoadSuccess or on close.
            this._waitFeedback.StartLoadingAnimation();
            this._browserCommunicator.StartBrowsing(TargetUrl);
        }

        protected override void OnDeactivate(bool close)
        {
            // When the viewmodel is closed, cleanup.
            if (close)
            {
                Helpers.Keyboard.CloseOsk();

                // Subscriptions are disposed before the browser is closed, so events raised while
                // it shuts down no longer reach this screen's handlers.
                Subscriptions.Dispose();
                this._browserCommunicator.CloseBrowser();
                this._waitFeedback.StopLoadingAnimation();
            }

            base.OnDeactivate(close);
        }

        protected void DeleteCookies()
        {
            this._browserCommunicator.DeleteCookies();
        }

        protected void TriggerLogOut()
        {
            HandleLogOut?.Invoke();
        }

        private void OnPageLoadSuccess()
        {
            _logger.Info("Page load success");
            this._waitFeedback.StopLoadingAnimation();
            // Only a successful load reveals the browser; after PageFail the obscurer stays as the
            // derived handler leaves it.
            BrowserObscurerIsVisible = false;
        }
    }
}
