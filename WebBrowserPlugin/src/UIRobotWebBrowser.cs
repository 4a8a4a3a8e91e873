/*
 * Exposes a COM-visible browser automation facade that routes each call to one of three static
 * controllers (ChromeControl, FirefoxControl, IExplorerControl) according to a handle string. Bind
 * and Create hand out that handle, which is one GUID string per browser kind. The string is
 * generated once when the type is initialized and is shared by all instances, so a handle names
 * the bound browser of that kind rather than one particular window. Every public method follows
 * the same sequence: read bContinueOnError from the JSON option, read iDelayBefore and iDelayAfter
 * through GetDelay, wait, call the controller, wait again, and on failure either rethrow or return
 * a null, false or 0 default. A lock-guarded static list of WebObject entries keyed by handle
 * stores associated inner objects, and closing the Internet Explorer handle removes its entry.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using WebBrowserPlugin;
using Newtonsoft.Json.Linq;
using System.Threading;
using System.IO;
using System.Windows.Forms;
using System.Windows.Automation;
using System.Security;
using WebSocketSharp;


namespace WebBrowserPlugin
{
    /// <summary>
    /// The fixed Guid is the COM class identity that registered clients look up, and
    /// ComSourceInterfaces publishes WebBrowserPlugin_Events as the outgoing event interface.
    /// ClassInterfaceType.None means no class interface is generated, so COM clients reach these
    /// members only through the implemented WebBrowserPlugin_Interface.
    /// </summary>
    [Guid("55BA8929-833F-4D4E-BDB5-3F3410D6BD75")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(WebBrowserPlugin_Events))]
 	public class UIRobotWebBrowser : WebBrowserPlugin_Interface
    {
        #region global variable

        /// <summary>
        /// Guards every read and write of objectList. Both helper methods below take it, so updates
        /// arriving on different calling threads do not interleave inside the list.
        /// </summary>
        private static readonly object objectLock = new object();

        /// <summary>
        /// Each entry pairs a handle string (outer) with an associated object (inner). The helpers
        /// treat outer as a key and act only on the first matching entry.
        /// </summary>
        private static List<WebObject> objectList = new List<WebObject>();

        /// <summary>
        /// Handle returned for a successful Chrome bind or create, and compared by plain string
        /// equality in every dispatching method. A fresh GUID is made each time the type is
        /// initialized, so a handle kept from an earlier run never matches. Unlike the other two
        /// handles this field is not readonly, so assigning it would orphan every Chrome handle
        /// already given to callers.
        /// </summary>
        private static string chromeins = Guid.NewGuid().ToString();
        /// <summary>
        /// Handle for Internet Explorer. Its Close path is the only one that also clears the
        /// matching objectList entry.
        /// </summary>
        private static readonly string ieins = Guid.NewGuid().ToString();

        /// <summary>
        /// Handle for Firefox, produced and compared the same way as the other two.
        /// </summary>
        private static readonly string firefoxins = Guid.NewGuid().ToString();

        #endregion

        #region InnerWebObject
        //related inner
        private static void UpdateWebObject(string outer, object inner)
        {
            // Replaces the entry whose outer matches by removing it and appending a new WebObject
            // that carries the given inner, so the updated entry moves to the end of the list.
            // When no entry matches, nothing is added: this method only updates and never inserts.
            lock (objectLock)
            {

                for (int i = 0; i < objectList.Count; i++)
                {
                    if (objectList[i].outer == outer)
                    {
                        objectList.RemoveAt(i);

                        WebObject wo = new WebObject();
                        wo.outer = outer;
                        wo.inner = inner;
                        objectList.Add(wo);

                        // Stopping at the first match is required. After RemoveAt(i) the next
                        // element shifts into index i, and Add puts the new entry at the end,
                        // where the loop would otherwise find it again. A duplicate outer further
                        // along the list stays untouched.
                        break;
                    }
                }
            }
        }

        private static void RemoveInnerWebObject(string outer)
        {
            // Removes only the first entry with this outer. A key that is missing leaves the list
            // unchanged, so calling this twice, or for a handle that was never stored, has no
            // effect.
            lock (objectLock)
            {
                for (int i = 0; i < objectList.Count; i++)
                {
                    if (objectList[i].outer == outer)
                    {
                        objectList.RemoveAt(i);
                        // The break keeps the index valid after RemoveAt and limits removal to a
                        // single entry.
                        break;
                    }
                }
            }

        }
        #endregion

        #region ForAll
        /// <summary>
        /// Reads the optional iDelayBefore and iDelayAfter values, in milliseconds, from the JSON
        /// option. Both are reset to 0 first, so callers always get defined values, and a null or
        /// empty option gives 0 and 0. This parse is not wrapped in a try, unlike the
        /// bContinueOnError read in each caller. Every caller invokes it before its guarded block,
        /// so malformed JSON or a negative value throws straight out of the public method even when
        /// bContinueOnError is true.
        /// </summary>
        private void GetDelay(string opt, ref int iDelayBefore, ref int iDelayAfter)
        {
            iDelayBefore = 0;
            iDelayAfter = 0;

            if (string.IsNullOrEmpty(opt))
                return;

            // JObject.Parse throws when the text is not a JSON object, for example an array or
            // broken text. That exception propagates to the public caller.
            JObject jo = JObject.Parse(opt);
            // An empty object {} has no values, so both delays stay 0. A key that is absent leaves
            // its delay at 0.
            if (jo != null && jo.HasValues)
            {
                if (jo.ContainsKey("iDelayBefore"))
                    iDelayBefore = jo.Value<int>("iDelayBefore");

                if (jo.ContainsKey("iDelayAfter"))
                    iDelayAfter = jo.Value<int>("iDelayAfter");
            }

            // The check runs after both reads. {"iDelayBefore":100,"iDelayAfter":-1} therefore
            // throws even though the before value is valid. Zero is allowed and means no wait.
            if (iDelayAfter < 0 || iDelayBefore < 0)
                throw new Exception("Delay Time is minus");
        }

        /// <summary>
        /// Sleep step of Delay, in milliseconds. It also sets the granularity of every delay,
        /// because elapsed time is rechecked only after a full sleep.
        /// </summary>
        private static readonly int INTERVAL = 250;
        /// <summary>
        /// Waits roughly delay milliseconds in 250 ms sleeps and checks NativeMethods.IsStop()
        /// before each sleep, so a stop request ends the wait early. The actual wait rounds up to a
        /// multiple of 250. For delay 300, the loop sleeps at elapsed 0 and again at about 250,
        /// then sees about 500 ≥ 300 and exits, so the wait lasts about 500 ms.
        /// </summary>
        private void Delay(int delay)
        {
            // Zero returns at once. GetDelay already rejects negatives, so in practice this is the
            // no-delay path.
            if (delay <= 0)
                return;

            // Any exception during the wait, including one from IsStop, is swallowed. A delay can
            // therefore end early, but it never turns a browser operation into a failure.
            try
            {
                DateTime start = DateTime.Now;

                while (DateTime.Now.Subtract(start).TotalMilliseconds < delay)
                {
                    // IsStop is checked before sleeping, so a stop request that is already pending
                    // returns without any sleep.
                    if (NativeMethods.IsStop())
                    { 
                        break;
                    }
                    Thread.Sleep(INTERVAL);
                }

                return;
            }
            catch (Exception)
            { 

            }
        }

        #endregion

        #region IPlugin接口实现

        /// <summary>
        /// Binds by browser type alone by passing an empty element string to Bind. It returns
        /// whatever Bind returns: a handle, or null under bContinueOnError.
        /// </summary>
        public string BindBrowser(string sType, int iTimeout, string option = null)
        {
            return Bind(string.Empty, sType, iTimeout, option);
        }
        //绑定已经打开的浏览器，返回对象ID
        public string Bind(string element, string sType, int iTimeout, string option = null)
        {

            // bContinueOnError defaults to false. Any exception from parsing the option or
            // converting the value is swallowed here, so the flag simply stays false. Every public
            // method below opens with this same block.
            bool bContinueOnError = false;
            try
            {
                JObject jo = JObject.Parse(option);
                if (jo != null && jo.HasValues)
                {
                    // The HasValues check above skips {}, which leaves the flag false.
                    bContinueOnError = jo.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {
            }

            int iDelayBefore = 0;
            int iDelayAfter = 0;
            // The delays are read once and applied around whichever controller call the type
            // selects below.
            GetDelay(option, ref iDelayBefore, ref iDelayAfter);


            try
            {

                JObject jIn = new JObject();
                jIn["uuid"] = System.Guid.NewGuid().ToString();
                jIn["type"] = sType;
                string sIn = jIn.ToString();



                // Type matching is case-insensitive through ToLower, so "Chrome" and "CHROME" both
                // select ChromeControl. A null sType throws NullReferenceException inside the try
                // and is handled like any other failure.
                if (sType.ToLower() == "ie")
                {
                    Delay(iDelayBefore);
                    // The controller's bool decides the outcome. True returns the IE handle; false
                    // falls out of the try to the final check below.
                    bool bChange = IExplorerControl.Bind(iTimeout, option);
                    Delay(iDelayAfter);
                    if (bChange)
                    {
                        // The same ieins string comes back from every successful IE bind, so all
                        // IE binds in this process share one handle.
                        return ieins;
                    }
                }
                else if (sType.ToLower() == "chrome")
                {
                    Delay(iDelayBefore);
                    bool bChange = ChromeControl.Bind(iTimeout, option);
                    Delay(iDelayAfter);
                    if (bChange)
                    {
                        // Chrome success returns chromeins. As with IE, a second Chrome bind
                        // returns the handle the first one received.
                        return chromeins;

                    }
                }
                else if (sType.ToLower() == "firefox")
                {
                    Delay(iDelayBefore);
                    bool bChange = FirefoxControl.Bind(iTimeout, option);
                    Delay(iDelayAfter);
                    if (bChange)
                    {
                        return firefoxins;
                    }
                }
                else
                {
                    // Thrown inside the try, so an unsupported type, like a controller failure,
                    // becomes a null result when bContinueOnError is set.
                    throw new Exception("Unsupported parameter");
                }
            }
            catch (Exception e)
            {
                // Under bContinueOnError the exception is dropped and null stands for failure.
                // Otherwise the bare throw rethrows the exception with its original stack trace.
                if (bContinueOnError)
                    return null;

                throw;
            }

            // Reached only when the matched controller returned false without throwing. The result
            // is null with bContinueOnError, or otherwise a generic exception.
            if (bContinueOnError)
                return null;
            else
                throw new Exception("Unknown Exception");
        }


        //新建浏览器并绑定，返回对象ID
        public string Create(string sType, string url, int iTimeOut, string option = null)
        {
            // Create mirrors Bind and additionally passes url to the controller. Option handling
            // is the same, and so is the handle for each browser kind, so creating a second Chrome
            // returns the handle already handed out for the first.
            bool bContinueOnError = false;
            try
            {
                JObject jo = JObject.Parse(option);
                if (jo != null && jo.HasValues)
                {
                    bContinueOnError = jo.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {
            }

            int iDelayBefore = 0;
            int iDelayAfter = 0;
            GetDelay(option, ref iDelayBefore, ref iDelayAfter);

            try
            {
                // Uses the same case-insensitive type match as Bind. Each controller receives the
                // timeout, then the url, then the option.
                if (sType.ToLower() == "ie")
                {
                    Delay(iDelayBefore);
                    bool bChange = IExplorerControl.Create(iTimeOut, url, option);
                    Delay(iDelayAfter);
                    if (bChange)
                    {
                        return ieins;
                    }
                }
                else if (sType.ToLower() == "chrome")
                {
                    Delay(iDelayBefore);
                    bool bChange = ChromeControl.Create(iTimeOut, url, option);
                    Delay(iDelayAfter);
                    if (bChange)
                    {
                        return chromeins;

                    }
                }
                else if (sType.ToLower() == "firefox")
                {
                    Delay(iDelayBefore);
                    bool bChange = FirefoxControl.Create(iTimeOut, url, option);
                    Delay(iDelayAfter);
                    if (bChange)
                    {
                        return firefoxins;
                    }
                }
                else
                {
                    // Raised inside the guarded block so that bContinueOnError can turn an unknown
                    // type into null.
                    throw new Exception("Unsupported parameter");
                }
            }
            catch (Exception e)
            {
                if (bContinueOnError)
                    return null;

                throw;
            }

            // A controller that returned false ends here: null with bContinueOnError, otherwise
            // the generic exception.
            if (bContinueOnError)
                return null;
            else
                throw new Exception("Unknown Exception");
        }

        //切换标签或窗口
        public bool SwitchTab(string web, string type, string content, string option = null)
        {
            // From here on, methods dispatch on the handle instead of a type name. web is compared
            // with each static GUID string in the order Chrome, Firefox, IE, and the remaining
            // arguments go unchanged to the matching controller.
            bool bContinueOnError = false;
            try
            {
                JObject jo = JObject.Parse(option);
                if (jo != null && jo.HasValues)
                {
                    bContinueOnError = jo.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {
            }

            int iDelayBefore = 0;
            int iDelayAfter = 0;
            GetDelay(option, ref iDelayBefore, ref iDelayAfter);

            try
            {
                // A null or unrecognized handle matches no branch and leaves the try normally,
                // which reaches the fall-through check after the catch.
                if (web == chromeins)
                {
                    Delay(iDelayBefore);
                    bool b = ChromeControl.SwitchTab(type, content, option);
                    Delay(iDelayAfter);
                    // The controller's bool is returned as is. A false here is the controller's
                    // own answer, whereas the false returned below means an error or an unknown
                    // handle.
                    return b;
                }
                else if (web == firefoxins)
                {
                    Delay(iDelayBefore);
                    bool b = FirefoxControl.SwitchTab(type, content, option);
                    Delay(iDelayAfter);
                    return b;
                }
                else if (web == ieins)
                {
                    Delay(iDelayBefore);
                    bool b = IExplorerControl.SwitchTab(type, content, option);
                    Delay(iDelayAfter);
                    return b;
                }
            }
            catch (Exception e)
            {
                // With bContinueOnError the caller receives false, which cannot be told apart from
                // a controller that returned false.
                if (bContinueOnError)
                    return false;

                throw;
            }

            // An unknown handle gives false with bContinueOnError, otherwise the generic
            // exception.
            if (bContinueOnError)
                return false;
            else
                throw new Exception("Unknown Exception");
        }

        //关闭浏览器
        public void Close(string web, string option = null)
        {
            // Void methods such as this one have no fall-through check after the try, so an
            // unknown handle does nothing and raises nothing, unlike the methods that return a
            // value.
            bool bContinueOnError = false;
            try
            {
                JObject jo = JObject.Parse(option);
                if (jo != null && jo.HasValues)
                {
                    bContinueOnError = jo.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {
            }

            int iDelayBefore = 0;
            int iDelayAfter = 0;
            GetDelay(option, ref iDelayBefore, ref iDelayAfter);

            try
            {
                if (web == chromeins)
                {
                    Delay(iDelayBefore);
                    ChromeControl.Close(option);
                    Delay(iDelayAfter);
                }
                else if (web == firefoxins)
                {
                    Delay(iDelayBefore);
                    FirefoxControl.Close(option);
                    Delay(iDelayAfter);
                }
                else if (web == ieins)
                {
                    Delay(iDelayBefore);
                    IExplorerControl.Close(option);
                    Delay(iDelayAfter);

                    // Only the IE branch clears the objectList entry keyed by its handle, and it
                    // does so after the post-close delay. If IExplorerControl.Close throws, this
                    // line is skipped and the entry stays. Chrome and Firefox closes leave
                    // objectList unchanged.
                    RemoveInnerWebObject(web);
                }
            }
            catch (Exception e)
            {
                // Errors from a controller's Close are dropped only when bContinueOnError is set;
                // otherwise they propagate.
                if (bContinueOnError)
                    return;

                throw;
            }
        }
        //显示浏览器
        public void Show(string web, string option = null)
        {
            // Forwards to the matching controller's Show with the shared delay and error wrapper.
            // An unknown handle is silently ignored, as in Close.
            bool bContinueOnError = false;
            try
            {
                JObject jo = JObject.Parse(option);
                if (jo != null && jo.HasValues)
                {
                    bContinueOnError = jo.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {
            }

            int iDelayBefore = 0;
            int iDelayAfter = 0;
            GetDelay(option, ref iDelayBefore, ref iDelayAfter);

            try
            {
                // Branch order does not matter for correctness, because the three handles are
                // distinct GUID strings.
                if (web == chromeins)
                {
                    Delay(iDelayBefore);
                    ChromeControl.Show(option);
                    Delay(iDelayAfter);
                }
                else if (web == firefoxins)
                {
                    Delay(iDelayBefore);
                    FirefoxControl.Show(option);
                    Delay(iDelayAfter);
                }
                else if (web == ieins)
                {
                    Delay(iDelayBefore);
                    IExplorerControl.Show(option);
                    Delay(iDelayAfter);
                }
            }
            catch (Exception e)
            {
                if (bContinueOnError)
                    return;

                throw;
            }
        }
        //隐藏浏览器
        public void Hide(string web, string option = null)
        {
            // Forwards to the matching controller's Hide. Hide, like Show, leaves objectList
            // untouched, so the IE entry stays in the list while its window is hidden.
            bool bContinueOnError = false;
            try
            {
                JObject jo = JObject.Parse(option);
                if (jo != null && jo.HasValues)
                {
                    bContinueOnError = jo.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {
            }

            int iDelayBefore = 0;
            int iDelayAfter = 0;
            GetDelay(option, ref iDelayBefore, ref iDelayAfter);

            try
            {

                if (web == chromeins)
                {
                    Delay(iDelayBefore);
                    ChromeControl.Hide(option);
                    Delay(iDelayAfter);
                }
                else if (web == firefoxins)
                {
                    Delay(iDelayBefore);
                    FirefoxControl.Hide(option);
                    Delay(iDelayAfter);
                }
                else if (web == ieins)
                {
                    Delay(iDelayBefore);
                    IExplorerControl.Hide(option);
                    Delay(iDelayAfter);
                }
            }
            catch (Exception e)
            {
                // Any controller exception is either dropped or rethrown; no partial state is
                // recorded here to undo.
                if (bContinueOnError)
                    return;

                throw;
            }


        }

        //浏览器是否正在运行
        public bool IsRunning(string web, string option = null)
        {
            // A false result has several meanings: the controller reported false, the handle is
            // unknown under bContinueOnError, or an exception was swallowed. Callers that must
            // tell these apart should leave bContinueOnError off.
            bool bContinueOnError = false;
            try
            {
                JObject jo = JObject.Parse(option);
                if (jo != null && jo.HasValues)
                {
                    bContinueOnError = jo.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {
            }

            int iDelayBefore = 0;
            int iDelayAfter = 0;
            GetDelay(option, ref iDelayBefore, ref iDelayAfter);

            try
            {
                // iDelayBefore and iDelayAfter apply even to this query, so a status check with
                // both set to 300 takes about 1000 ms plus the controller's own time.
                if (web == chromeins)
                {
                    Delay(iDelayBefore);
                    bool b = ChromeControl.IsRunning(option);
                    Delay(iDelayAfter);
                    return b;
                }
                else if (web == firefoxins)
                {
                    Delay(iDelayBefore);
                    bool b = FirefoxControl.IsRunning(option);
                    Delay(iDelayAfter);
                    return b;
                }
                else if (web == ieins)
                {
                    Delay(iDelayBefore);
                    bool b = IExplorerControl.IsRunning(option);
                    Delay(iDelayAfter);
                    return b;
                }
            }
            catch (Exception e)
            {
                if (bContinueOnError)
                    return false;

                throw;
            }

            if (bContinueOnError)
                return false;
            else
                throw new Exception("Unknown Exception");
        }

        //设置对象的大小//设置网页大小
        public void SetSize(string web, int width, int height, bool bweb, string option = null)
        {
            // width, height and bweb pass straight through. No range check happens here, so zero
            // or negative sizes reach the controller unchanged.
            bool bContinueOnError = false;
            try
            {
                JObject jo = JObject.Parse(option);
                if (jo != null && jo.HasValues)
                {
                    bContinueOnError = jo.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {
            }

            int iDelayBefore = 0;
            int iDelayAfter = 0;
            GetDelay(option, ref iDelayBefore, ref iDelayAfter);

            try
            {
                // Each controller receives the same four arguments in the same order. Changing the
                // parameter order here must be matched in all three controllers.
                if (web == chromeins)
                {
                    Delay(iDelayBefore);
                    ChromeControl.SetSize(width, height, bweb, option);
                    Delay(iDelayAfter);
                }
                else if (web == firefoxins)
                {
                    Delay(iDelayBefore);
                    FirefoxControl.SetSize(width, height, bweb, option);
                    Delay(iDelayAfter);
                }
                else if (web == ieins)
                {
                    Delay(iDelayBefore);
                    IExplorerControl.SetSize(width, height, bweb, option);
                    Delay(iDelayAfter);
                }
            }
            catch (Exception e)
            {
                if (bContinueOnError)
                    return;

                throw;
            }
        }

        //浏览器页面前进
        public void GoForward(string web, string option = null)
        {
            // Forwards to the controller's GoForward. An unknown handle is ignored because this
            // void method has no fall-through check.
            bool bContinueOnError = false;
            try
            {
                JObject jo = JObject.Parse(option);
                if (jo != null && jo.HasValues)
                {
                    bContinueOnError = jo.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {
            }

            int iDelayBefore = 0;
            int iDelayAfter = 0;
            GetDelay(option, ref iDelayBefore, ref iDelayAfter);

            try
            {
                if (web == chromeins)
                {
                    // The before delay runs before the navigation and the after delay after the
                    // controller returns. The after delay is the only page-settling time this
                    // class adds.
                    Delay(iDelayBefore);
                    ChromeControl.GoForward(option);
                    Delay(iDelayAfter);
                }
                else if (web == firefoxins)
                {
                    Delay(iDelayBefore);
                    FirefoxControl.GoForward(option);
                    Delay(iDelayAfter);
                }
                else if (web == ieins)
                {
                    Delay(iDelayBefore);
                    IExplorerControl.GoForward(option);
                    Delay(iDelayAfter);
                }
            }
            catch (Exception e)
            {
                if (bContinueOnError)
                    return;

                throw;
            }

        }

        //浏览器页面回退
        public void GoBack(string web, string option = null)
        {
            // Forwards to the controller's GoBack with the same wrapper as GoForward.
            bool bContinueOnError = false;
            try
            {
                JObject jo = JObject.Parse(option);
                if (jo != null && jo.HasValues)
                {
                    bContinueOnError = jo.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {
            }

            int iDelayBefore = 0;
            int iDelayAfter = 0;
            GetDelay(option, ref iDelayBefore, ref iDelayAfter);

            try
            {
                if (web == chromeins)
                {
                    Delay(iDelayBefore);
                    ChromeControl.GoBack(option);
                    Delay(iDelayAfter);
                }
                else if (web == firefoxins)
                {
                    Delay(iDelayBefore);
                    FirefoxControl.GoBack(option);
                    Delay(iDelayAfter);
                }
                else if (web == ieins)
                {
                    Delay(iDelayBefore);
                    IExplorerControl.GoBack(option);
                    Delay(iDelayAfter);
                }
            }
            catch (Exception e)
            {
                // Under bContinueOnError a failed back navigation returns quietly, and the caller
                // gets no sign that the page did not change.
                if (bContinueOnError)
                    return;

                throw;
            }
        }

        //浏览器页面刷新
        public void Refresh(string web, string option = null)
        {
            // Forwards to the controller's Refresh. Whatever time the page needs to reload is left
            // to the controller and to iDelayAfter.
            bool bContinueOnError = false;
            try
            {
                JObject jo = JObject.Parse(option);
                if (jo != null && jo.HasValues)
                {
                    bContinueOnError = jo.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {
            }

            int iDelayBefore = 0;
            int iDelayAfter = 0;
            GetDelay(option, ref iDelayBefore, ref iDelayAfter);

            try
            {
                if (web == chromeins)
                {
                    Delay(iDelayBefore);
                    ChromeControl.Refresh(option);
                    Delay(iDelayAfter);
                }
                else if (web == firefoxins)
                {
                    Delay(iDelayBefore);
                    FirefoxControl.Refresh(option);
                    Delay(iDelayAfter);
                }
                else if (web == ieins)
                {
                    Delay(iDelayBefore);
                    IExplorerControl.Refresh(option);
                    Delay(iDelayAfter);
                }
            }
            catch (Exception e)
            {
                if (bContinueOnError)
                    return;

                throw;
            }
        }

        //停止浏览器
        public void Stop(string web, string option = null)
        {
            // Forwards to the controller's Stop. The delays around it still run and can themselves
            // be cut short by NativeMethods.IsStop.
            bool bContinueOnError = false;
            try
            {
                JObject jo = JObject.Parse(option);
                if (jo != null && jo.HasValues)
                {
                    bContinueOnError = jo.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {
            }

            int iDelayBefore = 0;
            int iDelayAfter = 0;
            GetDelay(option, ref iDelayBefore, ref iDelayAfter);

            try
            {
                if (web == chromeins)
                {
                    Delay(iDelayBefore);
                    ChromeControl.Stop(option);
                    Delay(iDelayAfter);
                }
                else if (web == firefoxins)
                {
                    Delay(iDelayBefore);
                    FirefoxControl.Stop(option);
                    Delay(iDelayAfter);
                }
                else if (web == ieins)
                {
                    Delay(iDelayBefore);
                    IExplorerControl.Stop(option);
                    Delay(iDelayAfter);
                }
            }
            catch (Exception e)
            {
                if (bContinueOnError)
                    return;

                throw;
            }

        }
        #endregion

        #region ForChromeAndIE

        //打开指定URL
        public int GoURL(string web, string sURL, bool bWait, string sElement, int iTimeOut, string option = null)
        {
            // Returns the controller's int unchanged. Under bContinueOnError, 0 is also returned
            // on error and for an unknown handle, so a 0 cannot be told apart from a controller
            // result of 0.
            bool bContinueOnError = false;
            try
            {
                JObject jo = JObject.Parse(option);
                if (jo != null && jo.HasValues)
                {
                    bContinueOnError = jo.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {
            }

            int iDelayBefore = 0;
            int iDelayAfter = 0;
            GetDelay(option, ref iDelayBefore, ref iDelayAfter);

            try
            {
                if (web == chromeins)
                {
                    Delay(iDelayBefore);
                    // sElement, bWait and iTimeOut are forwarded for the controller's own waiting.
                    // Apart from the two delays, this class does no waiting of its own.
                    int i = ChromeControl.GoURL(sURL, bWait, sElement, iTimeOut, option);
                    Delay(iDelayAfter);
                    return i;
                }
                else if (web == firefoxins)
                {
                    Delay(iDelayBefore);
                    int i = FirefoxControl.GoURL(sURL, bWait, sElement, iTimeOut, option);
                    Delay(iDelayAfter);
                    return i;
                }
                else if (web == ieins)
                {
                    Delay(iDelayBefore);
                    int i = IExplorerControl.GoURL(sURL, bWait, sElement, iTimeOut, option);
                    Delay(iDelayAfter);
                    return i;
                }
            }
            catch (Exception e)
            {
                if (bContinueOnError)
                    return 0;

                throw;
            }

            // Reached only for a handle that matches none of the three strings.
            if (bContinueOnError)
                return 0;
            else
                throw new Exception("Unknown Exception");
            
        }



        //等待页面加载完成
        public int WaitPage(string web, string sElement, int iTimeOut, string option = null)
        {
            // iTimeOut is passed on and not enforced here. The total call time is the controller's
            // time plus both delays, each rounded up to 250 ms, so it can exceed iTimeOut.
            bool bContinueOnError = false;
            try
            {
                JObject jo = JObject.Parse(option);
                if (jo != null && jo.HasValues)
                {
                    bContinueOnError = jo.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {
            }

            int iDelayBefore = 0;
            int iDelayAfter = 0;
            GetDelay(option, ref iDelayBefore, ref iDelayAfter);

            try
            {
                if (web == chromeins)
                {
                    Delay(iDelayBefore);
                    int i = ChromeControl.WaitPage(sElement, iTimeOut, option);
                    Delay(iDelayAfter);
                    return i;
                }
                else if (web == firefoxins)
                {
                    Delay(iDelayBefore);
                    int i = FirefoxControl.WaitPage(sElement, iTimeOut, option);
                    Delay(iDelayAfter);
                    return i;
                }
                else if (web == ieins)
                {
                    Delay(iDelayBefore);
                    int i = IExplorerControl.WaitPage(sElement, iTimeOut, option);
                    Delay(iDelayAfter);
                    return i;
                }
            }
            catch (Exception e)
            {
                // The 0 returned here has the same value as the unknown-handle result below.
                if (bContinueOnError)
                    return 0;

                throw;
            }

            if (bContinueOnError)
                return 0;
            else
                throw new Exception("Unknown Exception");
        }

        //下载文件
        public void Download(string web, string sURL, string sFile, bool bSync, int iTimeOut, string option = null)
        {
            // bSync and iTimeOut are forwarded. Whether the controller returns before the file is
            // written is decided there, and iDelayAfter starts only after the controller returns.
            bool bContinueOnError = false;
            try
            {
                JObject jo = JObject.Parse(option);
                if (jo != null && jo.HasValues)
                {
                    bContinueOnError = jo.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {
            }

            int iDelayBefore = 0;
            int iDelayAfter = 0;
            GetDelay(option, ref iDelayBefore, ref iDelayAfter);

            try
            {
                if (web == chromeins)
                {
                    Delay(iDelayBefore);
                    // sURL and sFile pass unchanged, with no path or URL validation in this class.
                    ChromeControl.Download(sURL, sFile, bSync, iTimeOut, option);
                    Delay(iDelayAfter);
                }
                else if (web == firefoxins)
                {
                    Delay(iDelayBefore);
                    FirefoxControl.Download(sURL, sFile, bSync, iTimeOut, option);
                    Delay(iDelayAfter);
                }
                else if (web == ieins)
                {
                    Delay(iDelayBefore);
                    IExplorerControl.Download(sURL, sFile, bSync, iTimeOut, option);
                    Delay(iDelayAfter);
                }
            }
            catch (Exception e)
            {
                if (bContinueOnError)
                    return;

                throw;
            }

        }

        //获取当前页面的源代码
        public string GetHTML(string web, string option = null)
        {
            // Returns the controller's page source string. A null result can mean an error or an
            // unknown handle under bContinueOnError, or a null returned by the controller itself.
            bool bContinueOnError = false;
            try
            {
                JObject jo = JObject.Parse(option);
                if (jo != null && jo.HasValues)
                {
                    bContinueOnError = jo.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {
            }

            int iDelayBefore = 0;
            int iDelayAfter = 0;
            GetDelay(option, ref iDelayBefore, ref iDelayAfter);

            try
            {
                if (web == chromeins)
                {
                    Delay(iDelayBefore);
                    string sHtml = ChromeControl.GetHTML(option);
                    Delay(iDelayAfter);
                    return sHtml;
                }
                else if (web == firefoxins)
                {
                    Delay(iDelayBefore);
                    string sHtml = FirefoxControl.GetHTML(option);
                    Delay(iDelayAfter);
                    return sHtml;
                }
                else if (web == ieins)
                {
                    Delay(iDelayBefore);
                    string sHtml = IExplorerControl.GetHTML(option);
                    Delay(iDelayAfter);
                    return sHtml;
                }
            }
            catch (Exception e)
            {
                if (bContinueOnError)
                    return null;

                throw;
            }

            // An unknown handle gives null with bContinueOnError, otherwise the generic exception.
            if (bContinueOnError)
                return null;
            else
                throw new Exception("Unknown Exception");
        }

        //获取当前页面的URL
        public string GetURL(string web, string option = null)
        {
            // Returns the controller's URL string, with the same null meanings as GetHTML.
            bool bContinueOnError = false;
            try
            {
                JObject jo = JObject.Parse(option);
                if (jo != null && jo.HasValues)
                {
                    bContinueOnError = jo.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {
            }

            int iDelayBefore = 0;
            int iDelayAfter = 0;
            GetDelay(option, ref iDelayBefore, ref iDelayAfter);

            try
            {
                // The before delay runs ahead of the read, so a caller can let a navigation settle
                // before asking for the URL.
                if (web == chromeins)
                {
                    Delay(iDelayBefore);
                    string sURL = ChromeControl.GetURL(option);
                    Delay(iDelayAfter);
                    return sURL;
                }
                else if (web == firefoxins)
                {
                    Delay(iDelayBefore);
                    string sURL = FirefoxControl.GetURL(option);
                    Delay(iDelayAfter);
                    return sURL;
                }
                else if (web == ieins)
                {
                    Delay(iDelayBefore);
                    string sURL = IExplorerControl.GetURL(option);
                    Delay(iDelayAfter);
                    return sURL;
                }
            }
            catch (Exception e)
            {
                if (bContinueOnError)
                    return null;

                throw;
            }

            if (bContinueOnError)
                return null;
            else
                throw new Exception("Unknown Exception");
        }

        //获取页面的标题
        public string GetTitle(string web, string option = null)
        {
            // Returns the controller's title string. Error and unknown-handle handling follows
            // GetHTML.
            bool bContinueOnError = false;
            try
            {
                JObject jo = JObject.Parse(option);
                if (jo != null && jo.HasValues)
                {
                    bContinueOnError = jo.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {
            }

            int iDelayBefore = 0;
            int iDelayAfter = 0;
            GetDelay(option, ref iDelayBefore, ref iDelayAfter);

            try
            {
                if (web == chromeins)
                {
                    Delay(iDelayBefore);
                    string sTitle = ChromeControl.GetTitle(option);
                    Delay(iDelayAfter);
                    return sTitle;
                }
                else if (web == firefoxins)
                {
                    Delay(iDelayBefore);
                    string sTitle = FirefoxControl.GetTitle(option);
                    Delay(iDelayAfter);
                    return sTitle;
                }
                else if (web == ieins)
                {
                    Delay(iDelayBefore);
                    string sTitle = IExplorerControl.GetTitle(option);
                    Delay(iDelayAfter);
                    return sTitle;
                }
            }
            catch (Exception e)
            {
                if (bContinueOnError)
                    return null;

                throw;
            }

            if (bContinueOnError)
                return null;
            else
                throw new Exception("Unknown Exception");
        }
        //获取页面的Cookies
        public string GetCookies(string web, string option = null)
        {
            // Returns the controller's cookie string unchanged; its format is decided by each
            // controller.
            bool bContinueOnError = false;
            try
            {
                JObject jo = JObject.Parse(option);
                if (jo != null && jo.HasValues)
                {
                    bContinueOnError = jo.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {
            }

            int iDelayBefore = 0;
            int iDelayAfter = 0;
            GetDelay(option, ref iDelayBefore, ref iDelayAfter);

            try
            {
                if (web == chromeins)
                {
                    Delay(iDelayBefore);
                    string sResult = ChromeControl.GetCookies(option);
                    Delay(iDelayAfter);
                    return sResult;
                }
                else if (web == firefoxins)
                {
                    Delay(iDelayBefore);
                    string sResult = FirefoxControl.GetCookies(option);
                    Delay(iDelayAfter);
                    return sResult;
                }
                else if (web == ieins)
                {
                    Delay(iDelayBefore);
                    string sResult = IExplorerControl.GetCookies(option);
                    Delay(iDelayAfter);
                    return sResult;
                }
            }
            catch (Exception e)
            {
                if (bContinueOnError)
                    return null;

                throw;
            }

            if (bContinueOnError)
                return null;
            else
                throw new Exception("Unknown Exception");
        }
        //设置页面的Cookies
        public void SetCookies(string web, string cookie, string option = null)
        {
            // Passes the cookie string to the controller. This void method ignores unknown handles
            // instead of reporting them.
            bool bContinueOnError = false;
            try
            {
                JObject jo = JObject.Parse(option);
                if (jo != null && jo.HasValues)
                {
                    bContinueOnError = jo.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {
            }

            int iDelayBefore = 0;
            int iDelayAfter = 0;
            GetDelay(option, ref iDelayBefore, ref iDelayAfter);

            try
            {
                if (web == chromeins)
                {
                    Delay(iDelayBefore);
                    ChromeControl.SetCookies(cookie, option);
                    Delay(iDelayAfter);
                }
                else if (web == firefoxins)
                {
                    Delay(iDelayBefore);
                    FirefoxControl.SetCookies(cookie, option);
                    Delay(iDelayAfter);
                }
                else if (web == ieins)
                {
                    Delay(iDelayBefore);
                    IExplorerControl.SetCookies(cookie, option);
                    Delay(iDelayAfter);
                }
            }
            catch (Exception e)
            {
                if (bContinueOnError)
                    return;

                throw;
            }
        }

        //对当前页面截图
        public void ScreenShot(string web, string path, string rect, string option = null)
        {
            // Passes path and rect to the controller unchanged; parsing rect and writing the file
            // happen there.
            bool bContinueOnError = false;
            try
            {
                JObject jo = JObject.Parse(option);
                if (jo != null && jo.HasValues)
                {
                    bContinueOnError = jo.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {
            }

            int iDelayBefore = 0;
            int iDelayAfter = 0;
            GetDelay(option, ref iDelayBefore, ref iDelayAfter);

            try
            {
                if (web == chromeins)
                {
                    Delay(iDelayBefore);
                    ChromeControl.ScreenShot(path, rect, option);
                    Delay(iDelayAfter);
                }
                else if (web == firefoxins)
                {
                    Delay(iDelayBefore);
                    FirefoxControl.ScreenShot(path, rect, option);
                    Delay(iDelayAfter);
                }
                else if (web == ieins)
                {
                    Delay(iDelayBefore);
                    IExplorerControl.ScreenShot(path, rect, option);
                    Delay(iDelayAfter);
                }
            }
            catch (Exception e)
            {
                // A screenshot failure under bContinueOnError returns quietly, which can leave no
                // file at path.
                if (bContinueOnError)
                    return;

                throw;
            }

        }

        //获取滚动条
        public string GetScroll(string web, string option = null)
        {
            // Returns the controller's scroll string. Null has the same mixed meanings as in
            // GetHTML.
            bool bContinueOnError = false;
            try
            {
                JObject jo = JObject.Parse(option);
                if (jo != null && jo.HasValues)
                {
                    bContinueOnError = jo.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {
            }

            int iDelayBefore = 0;
            int iDelayAfter = 0;
            GetDelay(option, ref iDelayBefore, ref iDelayAfter);

            try
            {
                if (web == chromeins)
                {
                    Delay(iDelayBefore);
                    string sResult = ChromeControl.GetScroll(option);
                    Delay(iDelayAfter);
                    return sResult;
                }
                else if (web == firefoxins)
                {
                    Delay(iDelayBefore);
                    string sResult = FirefoxControl.GetScroll(option);
                    Delay(iDelayAfter);
                    return sResult;
                }
                else if (web == ieins)
                {
                    Delay(iDelayBefore);
                    string sResult = IExplorerControl.GetScroll(option);
                    Delay(iDelayAfter);
                    return sResult;
                }
            }
            catch (Exception e)
            {
                if (bContinueOnError)
                    return null;

                throw;
            }

            if (bContinueOnError)
                return null;
            else
                throw new Exception("Unknown Exception");
        }
        //设置滚动条
        public void SetScroll(string web, string scroll, string option = null)
        {
            // Passes the scroll string unchanged to the controller; no format check happens here.
            bool bContinueOnError = false;
            try
            {
                JObject jo = JObject.Parse(option);
                if (jo != null && jo.HasValues)
                {
                    bContinueOnError = jo.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {
            }

            int iDelayBefore = 0;
            int iDelayAfter = 0;
            GetDelay(option, ref iDelayBefore, ref iDelayAfter);

            try
            {
                if (web == chromeins)
                {
                    Delay(iDelayBefore);
                    ChromeControl.SetScroll(scroll, option);
                    Delay(iDelayAfter);
                }
                else if (web == firefoxins)
                {
                    Delay(iDelayBefore);
                    FirefoxControl.SetScroll(scroll, option);
                    Delay(iDelayAfter);
                }
                else if (web == ieins)
                {
                    Delay(iDelayBefore);
                    IExplorerControl.SetScroll(scroll, option);
                    Delay(iDelayAfter);
                }
            }
            catch (Exception e)
            {
                if (bContinueOnError)
                    return;

                throw;
            }
        }

        //执行JS
        public string RunJS(string web, string sScript, bool bSync, string option = null)
        {
            // Runs sScript through the matching controller, forwarding bSync, and returns the
            // controller's result string.
            bool bContinueOnError = false;
            try
            {
                JObject jo = JObject.Parse(option);
                if (jo != null && jo.HasValues)
                {
                    bContinueOnError = jo.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {
            }

            int iDelayBefore = 0;
            int iDelayAfter = 0;
            GetDelay(option, ref iDelayBefore, ref iDelayAfter);

            try
            {
                if (web == chromeins)
                {
                    Delay(iDelayBefore);
                    // The script text is not altered or checked here; quoting and escaping are the
                    // caller's concern.
                    string sJSResult = ChromeControl.RunJS(sScript, bSync, option);
                    Delay(iDelayAfter);
                    return sJSResult;
                }
                else if (web == firefoxins)
                {
                    Delay(iDelayBefore);
                    string sJSResult = FirefoxControl.RunJS(sScript, bSync, option);
                    Delay(iDelayAfter);
                    return sJSResult;
                }
                else if (web == ieins)
                {
                    Delay(iDelayBefore);
                    string sJSResult = IExplorerControl.RunJS(sScript, bSync, option);
                    Delay(iDelayAfter);
                    return sJSResult;
                }
            }
            catch (Exception e)
            {
                // Under bContinueOnError a script error becomes null, the same value returned for
                // an unknown handle.
                if (bContinueOnError)
                    return null;

                throw;
            }

            if (bContinueOnError)
                return null;
            else
                throw new Exception("Unknown Exception");
        }
        #endregion

      }
}
