/*
 * Shows a connection-problem screen that checks internet connectivity on a background task when
 * activated and turns the result into a user message in ConnectionIssue. While active it also
 * listens to the status provider's connection events, and it navigates back to the browser screen
 * as soon as one of them reports AllGood. DetectingConnectionIssue is true while the check runs
 * and is cleared on the UI thread together with the message. RefreshBrowser and CancelBrowser
 * navigate through the injected navigation service, while Minimize and OpenInternetSettings act on
 * the main window.
 */
using System;
using System.Diagnostics;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using Caliburn.Micro;
using WelmeRix.Helpers;
using WelmeRix.ViewModels.Interfaces;
using NetworkAnalytics.DataTypes;
using NetworkAnalytics.Interfaces;
using ServerAccess.Interfaces;

namespace WelmeRix.ViewModels
{
    internal class Browser404ViewModel : Screen, IDisposable
    {
        private readonly ILuxNavigationService _navigationService;
        private readonly IHostConfig _hostConfig;
        private readonly IInternetConnectionStatusProvider _connectionStatusProvider;
        private string _connectionIssue;
        private bool _detectingConnectionIssue;
        private bool _isDisposed;

        public Browser404ViewModel(
            ILuxNavigationService navigationService,
            IHostConfig hostConfig,
            IInternetConnectionStatusProvider connectionStatusProvider)
        {
            this._navigationService = navigationService ?? throw new ArgumentNullException(nameof(navigationService));
            this._hostConfig = hostConfig ?? throw new ArgumentNullException(nameof(hostConfig));

            // Keyboard.CloseOsk runs during construction, so it still happens if the
            // connectionStatusProvider check below then throws.
            Keyboard.CloseOsk();
            this._connectionStatusProvider = connectionStatusProvider ?? throw new ArgumentNullException(nameof(connectionStatusProvider));
            // Starts empty, so the view shows no message before the first check finishes.
            this._connectionIssue = string.Empty;
        }

        public string ConnectionIssue
        {
            get { return this._connectionIssue; }
            set
            {
                // Change notification is raised only when the text differs, so repeating the same
                // result does not refresh bindings.
                if (this._connectionIssue != value)
                {
                    this._connectionIssue = value;
                    NotifyOfPropertyChange(nameof(ConnectionIssue));
                }
            }
        }

        public bool DetectingConnectionIssue
        {
            get { return this._detectingConnectionIssue; }
            set
            {
                if (this._detectingConnectionIssue != value)
                {
                    this._detectingConnectionIssue = value;
                    NotifyOfPropertyChange(nameof(DetectingConnectionIssue));
                }
            }
        }

        public void RefreshBrowser()
        {
            // The screen is requested by the abstract type BrowserViewModelBase, so the concrete
            // screen that opens depends on how the navigation service resolves that type.
            this._navigationService.NavigateToViewModel<BrowserViewModelBase>();
        }

        public void CancelBrowser()
        {
            this._navigationService.NavigateToViewModel<LiveViewModel>();
        }

        public void Minimize()
        {
            Application.Current.MainWindow.WindowState = WindowState.Minimized;
        }

        public void OpenInternetSettings()
        {
            try
            {
                // Opens the Windows network connections control panel applet through the shell;
                // UseShellExecute is needed because a .cpl file is not an executable.
                Process.Start(new ProcessStartInfo("NCPA.cpl") { UseShellExecute = true });
            }
            catch
            {
                //ignored
            }

            // Runs whether or not the applet started, because a launch failure is swallowed above.
            Minimize();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this._isDisposed)
            {
                if (disposing)
                {
                    this._subs.Dispose();
                }

                this._isDisposed = true;
            }
        }

        protected override void OnActivate()
        {
            if (this._connectionStatusProvider != null)
            {
                // Subscribed before the check starts, so a status event raised while the check is
                // still running already reaches OnInternetConnectionStatus.
                this._connectionStatusProvider.OnInternetConnectionStatus += this.OnInternetConnectionStatus;
            }

            this.DetectingConnectionIssue = true;
            // The check blocks on .Result, so it runs on a thread-pool thread to keep the UI
            // thread free; the busy flag is set first so the view shows it at once.
            Task.Run(() => this.DetectInternetConnectionIssue());

            base.OnActivate();
        }

        protected override void OnDeactivate(bool close)
        {
            if (close)
            {
                this._subs.Dispose();
            }

            if (this._connectionStatusProvider != null)
            {
                // Unsubscribing on every deactivation, not only on close, stops an inactive screen
                // from navigating when connectivity returns; OnActivate subscribes again.
                this._connectionStatusProvider.OnInternetConnectionStatus -= this.OnInternetConnectionStatus;
            }

            base.OnDeactivate(close);
        }

        private readonly CompositeDisposable _subs = new CompositeDisposable();

        private void DetectInternetConnectionIssue()
        {
            // Check internet connectivity
            InternetConnectionStatus status = this._connectionStatusProvider.GetGeneralInternetConnectionStatus(this._hostConfig.ConnectionCheckUrls).Result;
            // Any status not matched below, AllGood included, leaves this empty, meaning no
            // message. Example: FirewallIssue gives the blocked-environment text, while
            // DnsNameIssue gets the same network text as NoNetworkDetected.
            string connectionIssue = string.Empty;
            switch (status)
            {
                case InternetConnectionStatus.NoNetworkDetected:
                case InternetConnectionStatus.DnsNameIssue:
                    connectionIssue = "Please verify that your computer is connected to a network.";
                    break;
                case InternetConnectionStatus.FirewallIssue:
                    connectionIssue = "The CalreLor online environment seems to be blocked. Please contact your network administrator.";
                    break;
            }
            // The properties are set through the UI dispatcher because this method runs on a
            // background thread; if there is no Application or dispatcher, the result is dropped
            // and DetectingConnectionIssue stays true.
            Application.Current?.Dispatcher?.Invoke(new System.Action(() =>
            {
                this.DetectingConnectionIssue = false;
                this.ConnectionIssue = connectionIssue;
            }));
        }

        private void OnInternetConnectionStatus(object sender, InternetConnectionStatus e)
        {
            if (e == InternetConnectionStatus.AllGood)
            {
                // Navigation is marshalled onto the UI thread with a synchronous Invoke, whichever
                // thread raised the event; other statuses are ignored and leave the current
                // message as it is.
                Application.Current?.Dispatcher?.Invoke(new System.Action(() =>
                {
                    RefreshBrowser();
                }));
            }
        }
    }
}
