using System.Windows;

namespace WelmeRix
{
    /// <summary>
    /// The WPF application; the bootstrapper takes over its start and exit.
    /// </summary>
    public partial class App : Application
    {
        private readonly Bootstrapper _bootstrapper;

        public App()
        {
            _bootstrapper = new Bootstrapper();
        }
    }
}
