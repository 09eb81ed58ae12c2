// Stand-in for Caliburn.Micro 3.x ViewModelBinder: the WPF side of a screen's view (loaded and
// ready hooks, closing its window).
using System;
using System.Windows;

namespace Caliburn.Micro
{
    public static class ViewModelBinder
    {
        internal static void OnLoaded(object view, Action loaded, Action ready)
        {
            if (!(view is FrameworkElement element)) return;
            if (element.IsLoaded)
            {
                loaded();
                ready();
                return;
            }
            RoutedEventHandler onLoaded = null;
            onLoaded = (s, e) =>
            {
                element.Loaded -= onLoaded;
                loaded();
                EventHandler onLayout = null;
                onLayout = (s2, e2) =>
                {
                    element.LayoutUpdated -= onLayout;
                    ready();
                };
                element.LayoutUpdated += onLayout;
            };
            element.Loaded += onLoaded;
        }

        internal static void CloseWindowOf(object view, bool? dialogResult)
        {
            var window = view as Window ?? (view is DependencyObject d ? Window.GetWindow(d) : null);
            if (window == null) return;
            if (dialogResult != null) window.DialogResult = dialogResult;
            window.Close();
        }
    }
}
