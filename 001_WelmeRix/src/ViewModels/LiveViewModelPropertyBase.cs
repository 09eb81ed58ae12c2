/*
 * Base screen for live-view pages. It holds bindable display state (live image, focus slider,
 * zoom, scale bar, status strings) and turns a set of boolean busy signals into whether the
 * interactive elements are enabled. Subclasses register signals with AddSource and then call
 * StartSubscription. The signals are OR-combined: while any is true the menu panel is hidden and
 * IsElementsEnabled goes false, and once all are false it goes true again if CanEnableElements
 * allows. The derived Can* properties read the same flag, so the IsElementsEnabled setter raises
 * their change notifications.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows.Media;
using Caliburn.Micro;

namespace WelmeRix.ViewModels
{
    internal class LiveViewModelPropertyBase : Screen, IDisposable
    {
        /// <summary>
        /// Busy signals folded together by StartSubscription; a running chain only sees a newly
        /// added one if it is rebuilt.
        /// </summary>
        private readonly IList<IObservable<bool>> _sources = new List<IObservable<bool>>();
        private bool _liveImageShowerIsVisible;
        private double _focusValue;
        private ImageSource _liveImage;

        private int _focusValueMaximum = 2000;
        private bool _menuPanelIsVisible;
        private string _currentDateTimeString = string.Empty;
        private string _queueString = string.Empty;
        private bool _zoomOutIsVisible;
        private bool _isZoomedIn;
        private double _scaleBarWidth = 400.0;
        private string _temperatureInCelciusString = string.Empty;
        private bool _zoomInIsVisible = true;
        private bool _allowProject = true;
        private bool _isElementsEnabled;
        /// <summary>
        /// Seed subject of the current chain, kept so it is disposed together with the subscription
        /// when the chain is rebuilt or the object disposed.
        /// </summary>
        private IDisposable _subject;
        private IDisposable _subscription;
        private bool _isDisposed;

        /// <summary>
        /// Lets a subclass keep elements disabled; it is read only when the combined signal turns
        /// false, so changing it later does not update IsElementsEnabled by itself.
        /// </summary>
        protected bool CanEnableElements { get; set; } = true;
        public bool ScaleBarIsVisible => _isElementsEnabled;

        public bool LiveImageShowerIsVisible
        {
            get { return _liveImageShowerIsVisible; }
            set
            {
                if (value != _liveImageShowerIsVisible)
                {
                    _liveImageShowerIsVisible = value;
                    NotifyOfPropertyChange("LiveImageShowerIsVisible");
                }
            }
        }

        public int FocusValueMaximum
        {
            get { return _focusValueMaximum; }
            set
            {
                if (value != _focusValueMaximum)
                {
                    _focusValueMaximum = value;
                    NotifyOfPropertyChange("FocusValueMaximum");
                }
            }
        }

        public double ScaleBarWidth
        {
            get { return _scaleBarWidth; }
            set
            {
                // Changes under one unit are dropped and the old width is kept: 400 to 400.6
                // neither stores nor notifies, while 400 to 401 does both.
                if (Math.Abs(value - _scaleBarWidth) >= 1)
                {
                    _scaleBarWidth = value;
                    NotifyOfPropertyChange("ScaleBarWidth");
                }
            }
        }

        public string CurrentDateTimeString
        {
            get { return _currentDateTimeString; }
            set
            {
                if (value != _currentDateTimeString)
                {
                    _currentDateTimeString = value;
                    NotifyOfPropertyChange("CurrentDateTimeString");
                }
            }
        }

        public string QueueString
        {
            get { return _queueString; }
            set
            {
                if (value != _queueString)
                {
                    _queueString = value;
                    NotifyOfPropertyChange("QueueString");
                }
            }
        }

        public string TemperatureInCelciusString
        {
            get { return _temperatureInCelciusString; }
            set
            {
                if (value != _temperatureInCelciusString)
                {
                    _temperatureInCelciusString = value;
                    NotifyOfPropertyChange("TemperatureInCelciusString");
                }
            }
        }

        public bool ZoomOutIsVisible
        {
            get { return _zoomOutIsVisible; }
            set
            {
                if (value != _zoomOutIsVisible)
                {
                    _zoomOutIsVisible = value;
                    NotifyOfPropertyChange("ZoomOutIsVisible");
                }
            }
        }

        public bool ZoomInIsVisible
        {
            get { return _zoomInIsVisible; }
            set
            {
                if (value != _zoomInIsVisible)
                {
                    _zoomInIsVisible = value;
                    NotifyOfPropertyChange("ZoomInIsVisible");
                }
            }
        }

        public bool MenuPanelIsVisible
        {
            get { return _menuPanelIsVisible; }
            set
            {
                if (value != _menuPanelIsVisible)
                {
                    _menuPanelIsVisible = value;
                    NotifyOfPropertyChange("MenuPanelIsVisible");
                }
            }
        }


        public ImageSource LiveImage
        {
            get { return _liveImage; }
            set
            {
                if (value != _liveImage)
                {
                    _liveImage = value;
                    NotifyOfPropertyChange("LiveImage");
                }
            }
        }

        public double FocusValue
        {
            get { return _focusValue; }
            set
            {
                // Moves smaller than 1e-6 count as no change, so the stored value stays as it was
                // and no notification is raised.
                if (Math.Abs(value - _focusValue) >= 0.000001)
                {
                    _focusValue = value;
                    NotifyOfPropertyChange("FocusValue");
                }
            }
        }

        /// <summary>
        /// These read _isElementsEnabled and raise nothing themselves; the IsElementsEnabled and
        /// AllowProject setters announce them. By Caliburn.Micro convention a Can-prefixed property
        /// guards the action of the matching name.
        /// </summary>
        public bool SliderFocusEnabled => _isElementsEnabled;
        public bool CanProject => _isElementsEnabled && AllowProject;
        public bool CanProjectOffline => _isElementsEnabled;
        public bool CanZoomIn => _isElementsEnabled;
        public bool CanZoomOut => _isElementsEnabled;

        public bool IsZoomedIn
        {
            get => _isZoomedIn;
            protected set
            {
                if (value != _isZoomedIn)
                {
                    _isZoomedIn = value;
                    NotifyOfPropertyChange("IsZoomedIn");
                }
            }
        }

        public bool AllowProject
        {
            get => _allowProject;
            protected set
            {
                if (value != _allowProject)
                {
                    _allowProject = value;
                    NotifyOfPropertyChange("AllowProject");
                    // CanProject depends on this value as well as on the elements flag, so it must
                    // be re-announced here.
                    NotifyOfPropertyChange("CanProject");
                }
            }
        }

        public bool IsElementsEnabled
        {
            get => _isElementsEnabled;
            protected set
            {
                if (value != _isElementsEnabled)
                {
                    _isElementsEnabled = value;
                    NotifyOfPropertyChange("IsElementsEnabled");
                    // Every property that reads _isElementsEnabled is re-announced; a new derived
                    // property needs its name added here, or bound controls will not refresh.
                    NotifyOfPropertyChange("ScaleBarIsVisible");

                    NotifyOfPropertyChange("MenuPanelIsVisible");

                    NotifyOfPropertyChange("CanZoomIn");
                    NotifyOfPropertyChange("CanZoomOut");
                    NotifyOfPropertyChange("CanProject");
                    NotifyOfPropertyChange("CanProjectOffline");
                    NotifyOfPropertyChange("SliderFocusEnabled");
                }
            }
        }

        public void AddSource(IObservable<bool> source)
        {
            _sources.Add(source);

            // A non-null subscription means StartSubscription has run, so the chain is rebuilt to
            // include the new source; before that the source just waits in the list.
            if (_subscription != null)
                StartSubscription();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    _subscription?.Dispose();
                    _subject?.Dispose();
                }

                _isDisposed = true;
            }
        }

        protected override void OnDeactivate(bool close)
        {
            // Closing stops the signals from touching this screen, while the subject is left for
            // Dispose; plain deactivation keeps the chain running.
            if (close)
                _subscription?.Dispose();

            base.OnDeactivate(close);
        }

        protected void StartSubscription()
        {
            // The previous chain is disposed first, so two chains never drive IsElementsEnabled at
            // once.
            _subscription?.Dispose();
            _subject?.Dispose();

            // The seed starts false and is never pushed again; it only gives the combined stream a
            // first value. With no sources the chain emits false once and enables the elements if
            // allowed.
            var subject = new BehaviorSubject<bool>(false);
            _subject = subject;

            // Folding builds seed.CombineLatest(A).CombineLatest(B) with OR, i.e. false || a || b.
            // CombineLatest emits only after every source has produced a value, so nothing changes
            // until each registered source has emitted at least once. DistinctUntilChanged passes
            // only transitions, and ObserveOn marshals onto the dispatcher of the thread that
            // called this method.
            _subscription = _sources
                .Aggregate(subject.AsObservable(),
                    (current, source) => current.CombineLatest(source, (a, b) => a || b))
                .DistinctUntilChanged()
                .ObserveOn(DispatcherScheduler.Current)
                .Subscribe(f =>
                {
                    if (f)
                    {
                        // The menu is hidden before disabling, and the enable branch does not
                        // reopen it.
                        MenuPanelIsVisible = false;
                        IsElementsEnabled = false;
                        return;
                    }

                    if (CanEnableElements)
                        IsElementsEnabled = true;
                });
        }
    }
}
