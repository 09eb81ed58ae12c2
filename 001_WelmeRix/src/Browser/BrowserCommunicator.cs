/*
 * Drives a CefSharp WPF browser and reports each page load's outcome through an observable event
 * stream. After SetBrowser attaches a browser, every main-frame load completion marks the load as
 * loaded, publishes PageLoadSuccess and starts a background evaluation of a fixed script, whose
 * string result becomes BrowserAnswer. StartBrowsing schedules the navigation on the dispatcher
 * and arms a ten-second timer that publishes PageFail unless the load completes first. The frame
 * handler, the timer and the script completion path all share the load status and guard each
 * check-then-set with one lock. If no browser is attached, the scheduled navigation only logs a
 * warning, and the timer still reports PageFail after ten seconds.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using CefSharp;
using CefSharp.Wpf;
using WelmeRix.Browser.Interfaces;
using WelmeRix.ViewModels;
using Logging.Interfaces;
using Newtonsoft.Json;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace WelmeRix.Browser
{
    /// <summary>
    /// PageFail comes from the load timeout or from a failed script evaluation; NewBrowserReturn
    /// follows each successful evaluation.
    /// </summary>
    internal enum BrowserEvent
    {
        PageFail,
        PageLoadSuccess,
        NewBrowserReturn
    }

    /// <summary>
    /// Only StartBrowsing resets the status to Loading. A Fail can still turn into Loaded if the
    /// main frame finishes after the timeout.
    /// </summary>
    internal enum LoadStatus
    {
        Loading,
        Loaded,
        Fail
    }

    internal class BrowserCommunicator : IBrowserCommunicator, IDisposable
    {
        /// <summary>
        /// Evaluated when EvaluateScript gets no script; its string result is stored in
        /// BrowserAnswer.
        /// </summary>
        private const string RequestString = "JSWindowStatus";
        private static readonly TimeSpan ScriptEvaluationTimeout = TimeSpan.FromMilliseconds(500);
        private readonly ILogger _logger;
        private readonly ISubject<BrowserEvent> _events = new Subject<BrowserEvent>();
        private readonly CompositeDisposable _subs = new CompositeDisposable();
        /// <summary>
        /// Timer of the current load, disposed when the main frame finishes or the browser closes.
        /// </summary>
        private IDisposable? _frameTimeoutTimer;
        private ChromiumWebBrowser? _browser;
        /// <summary>
        /// Volatile because StartBrowsing writes it without taking the lock.
        /// </summary>
        private volatile LoadStatus _currentLoadStatus;
        /// <summary>
        /// Each check-then-set of _currentLoadStatus runs under this lock, so one load reports one
        /// outcome.
        /// </summary>
        private readonly object _loadStatusLock = new object();
        /// <summary>
        /// Set only by Dispose(bool); CloseBrowser leaves it unchanged.
        /// </summary>
        private bool _isDisposed;

        /// <summary>
        /// Holds the last successful result; a failed evaluation or a new load leaves it unchanged.
        /// </summary>
        public string BrowserAnswer { get; private set; } = string.Empty;

        public BrowserCommunicator(ILogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// AsObservable hides the subject, so subscribers cannot push events themselves.
        /// </summary>
        public IObservable<BrowserEvent> Events => _events.AsObservable();

        /// <summary>
        /// The handler attaches to whichever browser is set when subscribed; if _browser is null at
        /// that moment, nothing is attached.
        /// </summary>
        private IObservable<EventPattern<FrameLoadEndEventArgs>> FrameLoadedEndEvents =>
            Observable.FromEventPattern<FrameLoadEndEventArgs>(
                h =>
                {
                    if (_browser != null)
                    {
                        _browser.FrameLoadEnd += h;
                    }
                },
                h =>
                {
                    if (_browser != null)
                    {
                        _browser.FrameLoadEnd -= h;
                    }
                });

        public void CloseBrowser()
        {
            _logger.Info("Closing browser");
            // Disposed first so the timer cannot publish PageFail for a browser that is being
            // closed.
            _frameTimeoutTimer?.Dispose();

            try
            {
                // Detaches the FrameLoadEnd handler while _browser is still non-null, since the
                // removal lambda skips a null browser. A disposed CompositeDisposable disposes
                // anything added later, so a later SetBrowser would not observe frame loads.
                _subs.Dispose();

                if (_browser != null)
                {
                    // Stop is called only on an initialized browser.
                    if (_browser.IsBrowserInitialized)
                        _browser.Stop();
                    _browser.Dispose();
                    _browser = null;
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Exception when closing browser.");
            }

            _logger.Info("Browser closed");
        }

        public void DeleteCookies()
        {
            _logger.Info("Deleting cookies");
            // Empty URL and name select all cookies; the task is not awaited, so deletion may
            // still be running when this returns.
            Cef.GetGlobalCookieManager().DeleteCookiesAsync(string.Empty, string.Empty);
        }

        public void SetBrowser(ChromiumWebBrowser browser)
        {
            _browser = browser;
            _browser.MenuHandler = new CustomMenuHandler();

            _subs.Add(FrameLoadedEndEvents.Subscribe(e =>
            {
                // Subframes also raise FrameLoadEnd; only the main frame ends a load.
                if (!e.EventArgs.Frame.IsMain)
                {
                    return;
                }
                
                // DispatcherOpOnCompleted makes the same check, so one load publishes
                // PageLoadSuccess only once.
                lock (_loadStatusLock)
                {
                    if (this._currentLoadStatus != LoadStatus.Loaded)
                    {
                        this._currentLoadStatus = LoadStatus.Loaded;
                        this._events.OnNext(BrowserEvent.PageLoadSuccess);
                    }
                }

                _logger.Info("Frame load finished");
                // Disposed after the status is set, so a timer firing in between sees Loaded and
                // returns.
                _frameTimeoutTimer?.Dispose();
                // Fire-and-forget: every main-frame load triggers a fresh evaluation of the
                // default script.
                EvaluateScript();
            }));

            _logger.Info("Browser set");
        }

        public void StartBrowsing(string url)
        {
            // Runs 100 ms later on the calling thread's dispatcher, so the status reset and timer
            // below are set up before navigation starts.
            Scheduler.Schedule(DispatcherScheduler.Current, TimeSpan.FromMilliseconds(100),
                () =>
                {
                    _logger.Info("Setting address: " + url);
                    try
                    {
                        ChromiumWebBrowser? browser = _browser;
                        if (browser is null)
                        {
                            _logger.Warn("Browser is null");
                            return;
                        }

                        // Up to five checks with blocking waits of 100, 200, 300 and 400 ms
                        // between them, about one second in total, all holding the dispatcher
                        // thread.
                        for (int i = 1; i <= 5; i++)
                        {
                            if (browser.IsBrowserInitialized)
                            {
                                browser.Load(url);
                                return;
                            }
                            else if(i < 5)
                            {
                                _logger.Info(string.Format("Browser not yet initialized, attempt {0}, retrying", i));
                                Task.Delay(TimeSpan.FromMilliseconds(100*i)).Wait();
                            }
                        }
                        _logger.Warn(string.Format("Cannot load URL in browser after {0} attempts", 5));
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e, "Exception when browsing to '"+url+"'.");
                    }
                });

            // Reset before the new timer is armed, so the timer never sees the previous load's
            // Loaded.
            _currentLoadStatus = LoadStatus.Loading;

            // The previous timer is disposed first, so an older timer can't fire during this load.
            _frameTimeoutTimer?.Dispose();
            // After ten seconds, publishes PageFail unless the load reached Loaded.
            _frameTimeoutTimer = Observable
                .Timer(TimeSpan.FromSeconds(10))
                .Subscribe(_ =>
                {
                    lock (_loadStatusLock)
                    {
                        if (this._currentLoadStatus == LoadStatus.Loaded)
                        {
                            return;
                        }

                        this._currentLoadStatus = LoadStatus.Fail;
                        _logger.Info("Timer elapsed");
                        _events.OnNext(BrowserEvent.PageFail);
                    }
                });
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Returns the JSON of the script result, so 42 yields "42" and the text a yields "\"a\"".
        /// Returns empty for a blank script, no browser, an unsuccessful response or a caught
        /// exception. BrowserAnswer is not touched.
        /// </summary>
        public async Task<string> EvaluateScriptAsync(string script)
        {
            if (string.IsNullOrWhiteSpace(script) || _browser is null)
            {
                return string.Empty;
            }

            JavascriptResponse? result = null;
            await Application.Current.Dispatcher.Invoke(async () =>
            {
                try
                {
                    result = await _browser.EvaluateScriptAsync(script, ScriptEvaluationTimeout);
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, $"Script '{script}' evaluation failed.");
                }
            });

            // A caught exception leaves result null, which takes the empty-string branch.
            return result is null || !result.Success ? string.Empty : JsonConvert.SerializeObject(result.Result);
        }

        /// <summary>
        /// Disposes only the subscriptions and timer; the browser itself is released by
        /// CloseBrowser.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    _subs.Dispose();
                    _frameTimeoutTimer?.Dispose();
                }

                _isDisposed = true;
            }
        }

        /// <summary>
        /// A failed evaluation publishes PageFail without changing the load status, even after the
        /// load reached Loaded.
        /// </summary>
        private void EvaluateScript(string str = "")
        {
            Task.Run(async () =>
            {
                if (await TryToEvaluateScript(str))
                {
                    DispatcherOpOnCompleted();
                }
                else
                {
                    _events.OnNext(BrowserEvent.PageFail);
                }
            });
        }

        /// <summary>
        /// Returns false when no browser is set or when evaluation or parsing throws; success is
        /// set only after ParseScriptResult returns.
        /// </summary>
        private async Task<bool> TryToEvaluateScript(string str = "")
        {
            var script = string.IsNullOrEmpty(str) ? RequestString : str;
            _logger.Debug("Evaluate script: " + script);
            var success = false;
            await Application.Current.Dispatcher.Invoke(async () =>
            {
                try
                {
                    ChromiumWebBrowser? browser = _browser;
                    if (browser is null)
                    {
                        return;
                    }

                    var jsResponse = await browser.EvaluateScriptAsync(script, ScriptEvaluationTimeout);
                    ParseScriptResult(jsResponse);
                    success = true;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Evaluate script exception.");
                }
            });
            _logger.Debug("Browser answer = " + BrowserAnswer);
            return success;
        }

        /// <summary>
        /// Every throw here, including an InvalidCastException from a non-string result, is caught
        /// and logged by TryToEvaluateScript.
        /// </summary>
        private void ParseScriptResult(JavascriptResponse jsResponse)
        {
            if (jsResponse is null)
            {
                throw new ArgumentNullException(nameof(jsResponse));
            }

            if (!jsResponse.Success)
            {
                throw new ArgumentException("JS response success is false, message = " + jsResponse.Message);
            }

            if (jsResponse.Result is null)
            {
                throw new ArgumentException("JS response result is null, message = " + jsResponse.Message);
            }

            BrowserAnswer = (string) jsResponse.Result;
        }

        /// <summary>
        /// The frame handler has usually set Loaded already, so normally only NewBrowserReturn is
        /// published here.
        /// </summary>
        private void DispatcherOpOnCompleted()
        {
            lock (_loadStatusLock)
            {
                if (this._currentLoadStatus != LoadStatus.Loaded)
                {
                    this._currentLoadStatus = LoadStatus.Loaded;
                    this._events.OnNext(BrowserEvent.PageLoadSuccess);
                }
            }
            this._events.OnNext(BrowserEvent.NewBrowserReturn);
        }
    }
}
