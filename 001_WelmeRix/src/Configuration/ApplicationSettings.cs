/*
 * Exposes the proxy address, credentials and mode stored in the application's Settings.Default as
 * an IProxySettings, re-reading the stored value on every property access.
 */
using WelmeRix.Properties;
using ServerAccess.Interfaces;

namespace WelmeRix.Configuration
{
    internal class ApplicationSettings : IProxySettings
    {
        public string ProxyAddress => Settings.Default.ProxyAddress;
        public string ProxyUsername => Settings.Default.ProxyUsername;
        public string ProxyPassword => Settings.Default.ProxyPassword;
        public string Mode => Settings.Default.Mode;
    }
}
