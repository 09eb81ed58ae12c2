using System.Windows.Controls;

namespace WelmeRix.Views
{
    public partial class DeviceShellView : UserControl
    {
        public DeviceShellView()
        {
            InitializeComponent();
        }
    }
}
