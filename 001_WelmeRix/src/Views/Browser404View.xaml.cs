using System.Windows.Controls;

namespace WelmeRix.Views
{
    public partial class Browser404View : UserControl
    {
        public Browser404View()
        {
            InitializeComponent();
        }
    }
}
