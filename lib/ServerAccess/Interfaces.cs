using System.Collections.Generic;

namespace ServerAccess.Interfaces
{
    public interface IHostConfig
    {
        ServerEnvironment Environment { get; }
        string Url { get; }
        bool IsProduction { get; }
        IEnumerable<string> ConnectionCheckUrls { get; }
    }

    public interface IProxySettings
    {
        string ProxyAddress { get; }
        string ProxyUsername { get; }
        string ProxyPassword { get; }
    }

    public interface IApplicationSettings : IProxySettings
    {
    }
}
