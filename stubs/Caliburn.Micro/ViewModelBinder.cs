// Stand-in for Caliburn.Micro 3.x ViewLocator, ViewModelBinder and View.Model: a view model
// `X.ViewModels.NameViewModel` is shown by the view `X.Views.NameView`, and a view's x:Name'd
// elements are bound to the view model by name: a button calls the method of its name (enabled by
// Can<Name>), a content control shows the located view of the screen in the property of its
// name, text boxes, text blocks, labels, images and items controls bind to the property of their
// name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Caliburn.Micro
{
    public static class ViewLocator
    {
        public static UIElement LocateForModel(object model)
        {
            if (model is IViewAware aware && aware.GetView() is UIElement cached) return cached;
            var type = model.GetType();
            var viewName = type.FullName.Replace(".ViewModels.", ".Views.");
            viewName = viewName.Substring(0, viewName.Length - "Model".Length);
            var viewType = type.Assembly.GetType(viewName);
            if (viewType == null) return new TextBlock { Text = "Cannot find view for " + type };
            return (UIElement)Activator.CreateInstance(viewType);
        }
    }

    public static class View
    {
        public static readonly DependencyProperty ModelProperty = DependencyProperty.RegisterAttached(
            "Model", typeof(object), typeof(View), new PropertyMetadata(null, OnModelChanged));

        public static object GetModel(DependencyObject d) => d.GetValue(ModelProperty);

        public static void SetModel(DependencyObject d, object value) => d.SetValue(ModelProperty, value);

        private static void OnModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is ContentControl host)) return;
            if (e.NewValue == null)
            {
                host.Content = null;
                return;
            }
            var isNew = !(e.NewValue is IViewAware aware && aware.GetView() != null);
            var view = ViewLocator.LocateForModel(e.NewValue);
            host.Content = view;
            if (isNew) ViewModelBinder.Bind(e.NewValue, view);
        }
    }

    public static class ViewModelBinder
    {
        public static void Bind(object viewModel, DependencyObject view)
        {
            if (view is FrameworkElement element)
            {
                element.DataContext = viewModel;
                if (NameScope.GetNameScope(element) is IEnumerable<KeyValuePair<string, object>> names)
                    foreach (var name in names) BindByName(viewModel, name.Key, name.Value as FrameworkElement);
            }
            (viewModel as IViewAware)?.AttachView(view);
        }

        private static void BindByName(object viewModel, string name, FrameworkElement element)
        {
            if (element == null) return;
            var type = viewModel.GetType();
            var method = type.GetMethod(name, BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
            if (method != null && element is ButtonBase button)
            {
                // The method's return value is dropped, so a returned Task or coroutine is not run
                // on as Caliburn.Micro's action messages would do. Only parameterless public
                // methods match here, and the Can guard must be a property.
                button.Click += (s, e) => method.Invoke(button.DataContext, null);
                if (type.GetProperty("Can" + name) != null)
                    SetBinding(button, UIElement.IsEnabledProperty, "Can" + name, BindingMode.OneWay);
                return;
            }
            var property = type.GetProperty(name);
            if (property == null) return;
            // Every other content control gets View.Model whatever the property's type, where
            // Caliburn.Micro binds Content for plain values such as strings. An items control gets
            // only ItemsSource, while Caliburn.Micro also binds a selector's SelectedItem to an
            // Active, Selected or Current property named after the singular form.
            if (element is ContentControl content && !(element is Label) && !(element is ButtonBase))
                SetBinding(content, View.ModelProperty, name, BindingMode.OneWay);
            else if (element is TextBox)
                SetBinding(element, TextBox.TextProperty, name, property.CanWrite ? BindingMode.TwoWay : BindingMode.OneWay);
            else if (element is TextBlock)
                SetBinding(element, TextBlock.TextProperty, name, BindingMode.OneWay);
            else if (element is Label)
                SetBinding(element, ContentControl.ContentProperty, name, BindingMode.OneWay);
            else if (element is Image)
                SetBinding(element, Image.SourceProperty, name, BindingMode.OneWay);
            else if (element is ItemsControl && typeof(IEnumerable).IsAssignableFrom(property.PropertyType))
                SetBinding(element, ItemsControl.ItemsSourceProperty, name, BindingMode.OneWay);
        }

        // A binding written in the view wins over the convention.
        private static void SetBinding(FrameworkElement element, DependencyProperty target, string path, BindingMode mode)
        {
            if (BindingOperations.GetBindingBase(element, target) != null) return;
            element.SetBinding(target, new Binding(path) { Mode = mode, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        }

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
