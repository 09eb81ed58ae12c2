/*
 * Contract for attaching a WPF Chromium browser, navigating, running scripts, clearing cookies and
 * observing load outcome events.
 */
using System;
using System.Threading.Tasks;
using CefSharp.Wpf;

namespace WelmeRix.Browser.Interfaces
{
    internal interface IBrowserCommunicator
    {
        string BrowserAnswer { get; }
        IObservable<BrowserEvent> Events { get; }
        void SetBrowser(ChromiumWebBrowser browser);
        void CloseBrowser();
        void DeleteCookies();
        void StartBrowsing(string url);
        Task<string> EvaluateScriptAsync(string script);
    }
}
