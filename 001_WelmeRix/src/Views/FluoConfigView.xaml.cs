using System.Windows.Controls;

namespace WelmeRix.Views
{
    public partial class FluoConfigView : UserControl
    {
        public FluoConfigView()
        {
            InitializeComponent();
        }
    }
}
