/*
 * Gives the Browser element focus once the view has loaded; the null check skips this if the
 * element is absent.
 */
using System.Windows;
using System.Windows.Controls;

namespace WelmeRix.Views
{
    /// <summary>
    /// Interaction logic for NewProjectView.xaml
    /// </summary>
    public partial class NewProjectView : UserControl
    {


        public NewProjectView()
        {
            InitializeComponent();

            this.Loaded += (s, e) => this.Browser?.Focus();
        }

       
    }
}
