// Stand-in for Caliburn.Micro 3.x BootstrapperBase and WindowManager: hands the application's start
// and exit to the subclass, which provides the instances, and shows the root view model in a
// window (activated when shown, closed with the window).
using System;
using System.Windows;
using System.Windows.Data;

namespace Caliburn.Micro
{
    public interface IWindowManager
    {
        /// <summary>
        /// This stub takes only the root model, while Caliburn.Micro's ShowWindow also takes an
        /// optional context and a settings dictionary.
        /// </summary>
        void ShowWindow(object rootModel);
    }

    public class WindowManager : IWindowManager
    {
        public void ShowWindow(object rootModel)
        {
            var view = ViewLocator.LocateForModel(rootModel);
            var window = view as Window ?? new Window { Content = view, DataContext = rootModel };
            if (rootModel is Screen && !(view is Window))
                window.SetBinding(Window.TitleProperty, new Binding(nameof(Screen.DisplayName)));
            ViewModelBinder.Bind(rootModel, view);
            (rootModel as IActivate)?.Activate();
            window.Closed += (s, e) => (rootModel as IDeactivate)?.Deactivate(true);
            if (Application.Current.MainWindow == null) Application.Current.MainWindow = window;
            window.Show();
        }
    }

    public abstract class BootstrapperBase
    {
        protected void Initialize()
        {
            var application = Application.Current;
            application.Startup += (s, e) => OnStartup(s, e);
            application.Exit += (s, e) => OnExit(s, e);
        }

        protected virtual object GetInstance(Type service, string key) => Activator.CreateInstance(service);

        protected virtual void OnStartup(object sender, StartupEventArgs e)
        {
        }

        protected virtual void OnExit(object sender, EventArgs e)
        {
        }

        protected void DisplayRootViewFor<TViewModel>()
        {
            var windowManager = GetInstance(typeof(IWindowManager), null) as IWindowManager ?? new WindowManager();
            windowManager.ShowWindow(GetInstance(typeof(TViewModel), null));
        }
    }
}
