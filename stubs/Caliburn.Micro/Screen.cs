// Stand-in for Caliburn.Micro 3.x Screen and the lifecycle interfaces: a screen initializes once,
// activates and deactivates, and TryClose asks its conductor (or its window) to close it.
// No WPF type is named here, so screens also load where WPF is missing (tests under Mono).
using System.Collections.Generic;

namespace Caliburn.Micro
{
    public interface IActivate
    {
        bool IsActive { get; }
        void Activate();
    }

    public interface IDeactivate
    {
        void Deactivate(bool close);
    }

    public interface IChild
    {
        object Parent { get; set; }
    }

    public interface IViewAware
    {
        void AttachView(object view);
        object GetView();
    }

    public class Screen : PropertyChangedBase, IActivate, IDeactivate, IChild, IViewAware
    {
        private string _displayName;
        private readonly List<object> _views = new List<object>();

        public Screen()
        {
            _displayName = GetType().FullName;
        }

        public object Parent { get; set; }

        public virtual string DisplayName
        {
            get => _displayName;
            set
            {
                _displayName = value;
                NotifyOfPropertyChange(nameof(DisplayName));
            }
        }

        public bool IsInitialized { get; private set; }

        public bool IsActive { get; private set; }

        public void Activate()
        {
            if (IsActive) return;
            if (!IsInitialized)
            {
                IsInitialized = true;
                OnInitialize();
            }
            IsActive = true;
            OnActivate();
        }

        public void Deactivate(bool close)
        {
            if (!IsActive && !(IsInitialized && close)) return;
            IsActive = false;
            OnDeactivate(close);
            if (close) _views.Clear();
        }

        /// <summary>
        /// A conducted screen is closed by its conductor; a screen shown in a window closes it.
        /// </summary>
        public virtual void TryClose(bool? dialogResult = null)
        {
            if (Parent is IConductor conductor)
                conductor.DeactivateItem(this, true);
            else if (GetView() != null)
                ViewModelBinder.CloseWindowOf(GetView(), dialogResult);
            else
                Deactivate(true);
        }

        public void AttachView(object view)
        {
            _views.Add(view);
            ViewModelBinder.OnLoaded(view, () => OnViewLoaded(view), () => OnViewReady(view));
        }

        public object GetView() => _views.Count == 0 ? null : _views[_views.Count - 1];

        protected virtual void OnInitialize() { }

        protected virtual void OnActivate() { }

        protected virtual void OnDeactivate(bool close) { }

        protected virtual void OnViewLoaded(object view) { }

        protected virtual void OnViewReady(object view) { }
    }
}
