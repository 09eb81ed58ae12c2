/*
 * Exposes the proxy address, user name and password held in the application's default settings
 * through the proxy settings interface.
 */
using ServerAccess.Interfaces;

namespace CalreLor.LuxService.Configuration
{
    internal class ApplicationSettings : IApplicationSettings, IProxySettings
    {
        public string ProxyAddress => Properties.Settings.Default.ProxyAddress;

        public string ProxyUsername => Properties.Settings.Default.ProxyUsername;

        public string ProxyPassword => Properties.Settings.Default.ProxyPassword;
    }
}
