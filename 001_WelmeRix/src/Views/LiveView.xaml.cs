using System.Windows;
using System.Windows.Controls;
using WelmeRix.ViewModels;

namespace WelmeRix.Views
{
    /// <summary>
    /// A touch wakes the screen; the image area's width and the focus slider go to the view model.
    /// </summary>
    public partial class LiveView : UserControl
    {
        public LiveView()
        {
            InitializeComponent();
        }

        private void Touched(object sender, RoutedEventArgs e) => (DataContext as LiveViewModelBase)?.Wake();

        private void ImageSizeChanged(object sender, SizeChangedEventArgs e) => (DataContext as LiveViewModelBase)?.SizeChanged(sender, e);

        private void FocusChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => (DataContext as LiveViewModelBase)?.OnValueChanged();
    }
}
