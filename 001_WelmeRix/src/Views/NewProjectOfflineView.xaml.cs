/*
 * Puts keyboard focus into the project name box once the view is shown.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace WelmeRix.Views
{
    /// <summary>
    /// Interaction logic for NewProjectOfflineView.xaml
    /// </summary>
    public partial class NewProjectOfflineView : UserControl
    {


        public NewProjectOfflineView()
        {
            InitializeComponent();

            // Queued at Input priority, so it runs after construction and pending layout work;
            // both logical and keyboard focus are set.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new System.Action(() =>
            {
                this.ProjectNameTextBox.Focus();
                System.Windows.Input.Keyboard.Focus(this.ProjectNameTextBox);
            }));
        }

    }
}
