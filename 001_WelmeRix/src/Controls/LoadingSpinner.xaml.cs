using System.Windows;
using System.Windows.Controls;

namespace WelmeRix.Controls
{
    /// <summary>
    /// Interaction logic for LoadingSpinner.xaml
    /// </summary>
    public partial class LoadingSpinner : UserControl
    {
        /// <summary>
        /// Has no logic beyond loading its XAML layout.
        /// </summary>
        public LoadingSpinner()
        {
            InitializeComponent();
        }
    }
}
