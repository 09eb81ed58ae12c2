// Stand-in for CefSharp.Wpf's ChromiumWebBrowser and the CefSharp types around it. It renders
// nothing and runs no script: a load ends with FrameLoadEnd for the main frame (raised off the
// UI thread, as CEF does), and a script evaluation answers unsuccessfully.
using System;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace CefSharp
{
    public interface IFrame
    {
        bool IsMain { get; }
    }

    public interface IContextMenuHandler
    {
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
        public FrameLoadEndEventArgs(IFrame frame)
        {
            Frame = frame;
        }

        public IFrame Frame { get; }
    }

    public class JavascriptResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public object Result { get; set; }
    }
}

namespace CefSharp.Wpf
{
    public class ChromiumWebBrowser : Control, IDisposable
    {
        private bool _isDisposed;

        public ChromiumWebBrowser()
        {
            IsBrowserInitialized = Cef.IsInitialized;
        }

        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;

        public bool IsBrowserInitialized { get; private set; }

        public IContextMenuHandler MenuHandler { get; set; }

        public void Load(string url)
        {
            if (_isDisposed) throw new ObjectDisposedException(nameof(ChromiumWebBrowser));
            Task.Run(() => FrameLoadEnd?.Invoke(this, new FrameLoadEndEventArgs(new MainFrame())));
        }

        public Task<JavascriptResponse> EvaluateScriptAsync(string script, TimeSpan? timeout = null)
        {
            return Task.FromResult(new JavascriptResponse
            {
                Success = false,
                Message = "This browser stand-in runs no script."
            });
        }

        public void Stop()
        {
        }

        public void Dispose()
        {
            _isDisposed = true;
            IsBrowserInitialized = false;
            FrameLoadEnd = null;
        }

        private class MainFrame : IFrame
        {
            public bool IsMain => true;
        }
    }
}
