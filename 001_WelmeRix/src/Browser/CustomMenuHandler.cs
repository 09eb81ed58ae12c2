using CefSharp;

namespace WelmeRix.Browser
{
    /// <summary>
    /// The browser shows no context menu: this handler adds no entry to it.
    /// </summary>
    internal class CustomMenuHandler : IContextMenuHandler
    {
    }
}
