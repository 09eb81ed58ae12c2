using System.Windows.Controls;

namespace WelmeRix.Views
{
    /// <summary>
    /// Interaction logic for SleepView.xaml
    /// </summary>
    public partial class SleepView : UserControl
    {
        /// <summary>
        /// Only the generated initialisation; the view has no behaviour of its own.
        /// </summary>
        public SleepView()
        {
            InitializeComponent();
        }
    }
}
