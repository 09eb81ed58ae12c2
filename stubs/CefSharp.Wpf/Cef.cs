// Stand-in for CefSharp's Cef, its settings and its global cookie manager. No browser process
// runs; the stand-in browser holds no cookies, so deleting them deletes nothing.
using System.Threading.Tasks;

namespace CefSharp
{
    public class CefSettings
    {
    }

    public interface ICookieManager
    {
        Task<int> DeleteCookiesAsync(string url, string name);
    }

    public static class Cef
    {
        public static bool IsInitialized { get; private set; }

        public static bool Initialize(CefSettings settings)
        {
            IsInitialized = true;
            return true;
        }

        public static void Shutdown()
        {
            IsInitialized = false;
        }

        public static ICookieManager GetGlobalCookieManager() => new CookieManager();

        private class CookieManager : ICookieManager
        {
            public Task<int> DeleteCookiesAsync(string url, string name) => Task.FromResult(0);
        }
    }
}
