/*
 * Code-behind for the shell view; its only logic is a click handler that minimizes the
 * application's main window, whichever control raised the click.
 */
using System.Windows;
using System.Windows.Controls;

namespace WelmeRix.Views
{
    /// <summary>
    /// Interaction logic for ShellView.xaml
    /// </summary>
    public partial class ShellView : UserControl
    {
        public ShellView()
        {
            InitializeComponent();
        }

        private void Minimize_Button_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.MainWindow.WindowState = WindowState.Minimized;
        }
    }
}
