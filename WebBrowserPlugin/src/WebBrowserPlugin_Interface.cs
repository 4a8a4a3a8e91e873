/*
 * Defines the COM-visible dual interface through which a robot engine drives the web browser
 * plug-in. It also defines an empty event interface and WebObject, which pairs the handle string
 * the engine holds with the object behind it.
 */
using System;
using System.Runtime.InteropServices;

namespace WebBrowserPlugin
{
    /// <summary>The plug-in's COM interface: the calls a robot engine makes on UIRobotWebBrowser.</summary>
    [Guid("8E1C7F52-4B0A-4D6E-9C3B-2A7D5F1E6B40")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(true)]
    public interface WebBrowserPlugin_Interface
    {
        /// <summary>
        /// On a dual interface, the declaration order fixes the vtable slots and the default
        /// dispatch ids, so new members belong at the end. The trailing option argument defaults to
        /// null on every call.
        /// </summary>
        string BindBrowser(string sType, int iTimeout, string option = null);
        string Bind(string element, string sType, int iTimeout, string option = null);
        string Create(string sType, string url, int iTimeOut, string option = null);
        bool SwitchTab(string web, string type, string content, string option = null);
        void Close(string web, string option = null);
        void Show(string web, string option = null);
        void Hide(string web, string option = null);
        bool IsRunning(string web, string option = null);
        void SetSize(string web, int width, int height, bool bweb, string option = null);
        void GoForward(string web, string option = null);
        void GoBack(string web, string option = null);
        void Refresh(string web, string option = null);
        void Stop(string web, string option = null);
        int GoURL(string web, string sURL, bool bWait, string sElement, int iTimeOut, string option = null);
        int WaitPage(string web, string sElement, int iTimeOut, string option = null);
        void Download(string web, string sURL, string sFile, bool bSync, int iTimeOut, string option = null);
        string GetHTML(string web, string option = null);
        string GetURL(string web, string option = null);
        string GetTitle(string web, string option = null);
        string GetCookies(string web, string option = null);
        void SetCookies(string web, string cookie, string option = null);
        /// <summary>
        /// rect arrives as a string, so its format is whatever the implementation parses.
        /// </summary>
        void ScreenShot(string web, string path, string rect, string option = null);
        string GetScroll(string web, string option = null);
        void SetScroll(string web, string scroll, string option = null);
        string RunJS(string web, string sScript, bool bSync, string option = null);
    }

    /// <summary>The plug-in's COM event interface; UIRobotWebBrowser raises no events.</summary>
    [Guid("3F6A2D94-71C5-4E28-B0D1-9A4E6C8B2F17")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComVisible(true)]
    public interface WebBrowserPlugin_Events
    {
    }

    /// <summary>An outer handle, as the engine holds it, and the object it stands for.</summary>
    public class WebObject
    {
        /// <summary>
        /// Public fields with no checks. Either may be null until set, and nothing here ties one to
        /// the other.
        /// </summary>
        public string outer;
        /// <summary>
        /// Typed as object so any kind of browser object can be held; callers must cast it back.
        /// </summary>
        public object inner;
    }
}
