/*
 * Turns the MSHTML DOM of a page into JSON and finds elements and frames in it. TraverseNode and
 * TraverseChildNodes call each other to build a tree of objects holding tag, id, class, frame src
 * and childNodes. TraverseFrames describes each frame of a document, including a CSS path that
 * GetCssSelector builds by walking from the frame element up to the html root. QueryElement and
 * QueryElementAll run a querySelector wrapper in the page on a separate STA thread. GetDocument
 * follows a JSON list of frame indexes, the same indexes TraverseFrames records, down through
 * nested frame documents. Most failures are written to the console and returned as null.
 */
using System;
using System.Runtime.InteropServices;

using System.Threading;
using System.Net.Sockets;
using System.Linq;
using mshtml;
using Newtonsoft.Json.Linq;

namespace WebBrowserPlugin
{
    class HtmlElementHelper
    {
        /// <summary>
        /// Values of the DOM nodeType property; TraverseNode casts the raw integer to this enum to
        /// choose which node kinds recurse into their children.
        /// </summary>
        private enum _NodeType
        {
            ELEMENT_NODE = 1,
            ATTRIBUTE_NODE = 2,
            TEXT_NODE = 3,
            CDATA_SECTION_NODE = 4,
            ENTITY_REFERENCE_NODE = 5,
            ENTITY_NODE = 6,
            PROCESSING_INSTRUCTION_NODE = 7,
            COMMENT_NODE = 8,
            DOCUMENT_NODE = 9,
            DOCUMENT_TYPE_NODE = 10,
            DOCUMENT_FRAGMENT_NODE = 11,
            NOTATION_NODE = 12,
        }
        /// <summary>
        /// Returns a JObject for the node, or null when the node is null, when the traversal
        /// throws, or when the node yields no properties. Element, attribute, entity reference,
        /// entity, document and fragment nodes recurse into their children. Text, comment and the
        /// other leaf kinds add nothing, so their object stays empty and comes back null, which
        /// keeps them out of the parent's childNodes array.
        /// </summary>
        public static object TraverseNode(mshtml.IHTMLDOMNode node)
        {
            if (node == null)
                return null;
            try {

                JObject j = new JObject();
                switch ((_NodeType)node.nodeType) {
                case _NodeType.ELEMENT_NODE:
                    {
                        // If the cast fails, the node still gets its children traversed below; it
                        // just carries no tag, id or class.
                        IHTMLElement ele = node as IHTMLElement;
                        if (ele != null) {
                            j["tagName"] = ele.tagName;
                            // id and className are written only when non-null, so a missing value
                            // leaves the key out instead of storing JSON null.
                            if (ele.id != null)
                                j["id"] = ele.id;
                            if (ele.className != null)
                                j["className"] = ele.className;
                        }

                        // Anchors and links are caught by the first two branches and add nothing
                        // beyond tag, id and class; only frame and iframe elements add a src.
                        if (node is IHTMLAnchorElement) {
                        }
                        else if (node is IHTMLLinkElement) {
                        }
                        else if (node is IHTMLFrameElement) { // src
                            // Both frame kinds are read through IHTMLFrameBase, which provides the
                            // src property used by either kind.
                            IHTMLFrameBase frame = node as IHTMLFrameBase;
                            if (frame != null) {
                                if (frame.src != null)
                                    j["src"] = frame.src;
                            }
                        }
                        else if (node is IHTMLIFrameElement) { // src
                            IHTMLFrameBase frame = node as IHTMLFrameBase;
                            if (frame != null) {
                                if (frame.src != null)
                                    j["src"] = frame.src;
                            }
                        }
                        // TraverseChildNodes returns null for no children, so the key is added
                        // only when a collection with at least one item exists; the array can
                        // still be empty when every child came back null.
                        JToken jChildNodes = (JToken)TraverseChildNodes(node.childNodes as IHTMLDOMChildrenCollection);
                        if (jChildNodes != null)
                            j["childNodes"] = jChildNodes;
                    }
                    break;
                case _NodeType.ATTRIBUTE_NODE:
                    {
                        // An attribute node has no tag data here, so it appears in the output only
                        // if it has children to report.
                        JToken jChildNodes = (JToken)TraverseChildNodes(node.childNodes as IHTMLDOMChildrenCollection);
                        if (jChildNodes != null)
                            j["childNodes"] = jChildNodes;
                    }
                    break;
                // Text nodes add no key, so j stays empty and the method returns null for them.
                case _NodeType.TEXT_NODE:
                    break;
                case _NodeType.CDATA_SECTION_NODE:
                    break;
                case _NodeType.ENTITY_REFERENCE_NODE:
                    {
                        JToken jChildNodes = (JToken)TraverseChildNodes(node.childNodes as IHTMLDOMChildrenCollection);
                        if (jChildNodes != null)
                            j["childNodes"] = jChildNodes;
                    }
                    break;
                case _NodeType.ENTITY_NODE:
                    {
                        JToken jChildNodes = (JToken)TraverseChildNodes(node.childNodes as IHTMLDOMChildrenCollection);
                        if (jChildNodes != null)
                            j["childNodes"] = jChildNodes;
                    }
                    break;
                case _NodeType.PROCESSING_INSTRUCTION_NODE:
                    break;
                case _NodeType.COMMENT_NODE:
                    break;
                case _NodeType.DOCUMENT_NODE:
                    {
                        JToken jChildNodes = (JToken)TraverseChildNodes(node.childNodes as IHTMLDOMChildrenCollection);
                        if (jChildNodes != null)
                            j["childNodes"] = jChildNodes;
                    }
                    break;
                case _NodeType.DOCUMENT_TYPE_NODE:
                    break;
                case _NodeType.DOCUMENT_FRAGMENT_NODE:
                    {
                        JToken jChildNodes = (JToken)TraverseChildNodes(node.childNodes as IHTMLDOMChildrenCollection);
                        if (jChildNodes != null)
                            j["childNodes"] = jChildNodes;
                    }
                    break;
                case _NodeType.NOTATION_NODE:
                    break;
                // A nodeType outside 1 to 12 is logged and leads to an empty object, hence null.
                default:
                    Console.WriteLine("unknown nodeType");
                    break;
                }
                // HasValues is false for an object with no properties; returning null lets
                // TraverseChildNodes drop the node.
                if (j.HasValues)
                    return j;
                return null;
        } catch (Exception e) {
                Console.WriteLine(e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Builds a JArray by calling TraverseNode for each index in order and keeping only
        /// non-null results. A null or empty collection returns null, so the caller adds no
        /// childNodes key.
        /// </summary>
        public static object TraverseChildNodes(mshtml.IHTMLDOMChildrenCollection nodes)
        {
            try {
                if (nodes == null)
                    return null;
                if (nodes.length == 0)
                    return null;
                JArray j = new JArray();
                for (int i = 0; i < nodes.length; i++) {
                    // An item that is not an IHTMLDOMNode becomes null through the cast and is
                    // then dropped by TraverseNode's null check.
                    object r = TraverseNode(nodes.item(i) as mshtml.IHTMLDOMNode);
                    if (r != null)
                        j.Add(r);
                }
                return j;
        } catch (Exception e) {
                Console.WriteLine(e.ToString());
                return null;
            }
        }


        /// <summary>
        /// Describes each frame of the document as an object with frame, html and wnd parts, in
        /// frame order. Returns null when the document is null, has no frames, or the work throws.
        /// A frame whose window can't be obtained as IHTMLWindow4 is skipped, so index keeps its
        /// position in doc.frames rather than in the result array.
        /// </summary>
        public static object TraverseFrames(IHTMLDocument2 doc)
        {
            try {
                if (doc == null)
                    return null;
                if (doc.frames != null && doc.frames.length > 0) {
                    JArray arr = new JArray();
                    // One fixed window description is shared by every entry of the result.
                    JArray wnd = JArray.Parse("[{\"app\":\"iexplore.exe\",\"cls\":\"IEFrame\"},{\"cls\":\"Internet Explorer_Server\",\"title\":\"\"}]");
                    for (int i = 0; i < doc.frames.length; i++) {
                        var wvar = doc.frames.item(i);
                        // The frames collection item and IHTMLWindow2_UUID are passed to
                        // ServiceProvider.QueryService to get the frame's window interface.
                        IHTMLWindow2 win2 = (IHTMLWindow2)ServiceProvider.QueryService(wvar, ref IHTMLWindow2_UUID);
                        if (win2 != null) {
                            IHTMLWindow4 win = win2 as IHTMLWindow4;
                            if (win != null) {
                                // frameElement is the element in this document that hosts the
                                // frame window; its tag, class, id and src describe the frame.
                                IHTMLElement frameElement = win.frameElement as mshtml.IHTMLElement;
                                var jframe = new JObject();
                                jframe["tagName"] = frameElement.tagName;
                                jframe["className"] = frameElement.className;
                                jframe["id"] = frameElement.id;
                                
                                IHTMLFrameBase frame = frameElement as IHTMLFrameBase;
                                if (frame != null)
                                    jframe["src"] = frame.src;
                                // index is the position in doc.frames, and it is the value
                                // GetDocument reads back to reach this same frame.
                                jframe["index"] = i;
                                string selector = null;
                                // selector starts null, so the whole path from this element up to
                                // html is built, e.g. the second iframe under body gives "HTML >
                                // BODY:nth-of-type(1) > IFRAME#main:nth-of-type(2)" on versions
                                // above 8.
                                GetCssSelector(frameElement, ref selector);

                                var html = new JObject();
                                html["css"] = selector;
                                html["ie_ver"] = GetIexplorerVersion();
                                // url is the outer document's address, not the frame's src.
                                html["url"] = doc.url;

                                var o = new JObject();
                                o["frame"] = jframe;
                                o["html"] = html;
                                o["wnd"] = wnd;
                                arr.Add(o);
                            }
                        }
                    }
                    return arr;
                }
                return null;
        } catch (Exception e) {
                Console.WriteLine(e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Returns the first element matching the CSS selector, or null when nothing matches or the
        /// script fails. The work runs on a new STA thread, and the caller blocks in Join until it
        /// ends, so _ele and errmsg written in the lambda are read only after the thread has
        /// finished.
        /// </summary>
        public static IHTMLElement QueryElement(IHTMLDocument2 doc2, string selector)
        {
            IHTMLElement _ele = null;
            string errmsg = null;
            Thread thread = new Thread(new ThreadStart(() =>
            {
                try {
                    string funName = "RPAQuerySelector";
                    // RPAQuerySelector is defined in the page only when QueryScriptMethod returns
                    // false, so later calls reuse the function already added.
                    bool b = JScriptHelper.QueryScriptMethod(doc2, funName);
                    if (b == false) {
                        string funstr = "function RPAQuerySelector(a){return document.querySelector(a);}";
                        string errmsg0;
                        if (JScriptHelper.ExecScript(doc2, funstr, out errmsg0) == false) {
                            // A failed injection is turned into an exception so that it reaches
                            // the catch and the method returns null.
                            throw new Exception(errmsg0);
                        }
                        // The result is cast to IHTMLElement; any result that doesn't cast,
                        // including no match, leaves _ele null.
                        _ele = JScriptHelper.InvokeScriptMethod(doc2, funName, new string[] { selector }) as IHTMLElement;
                    }
                    else {
                        _ele = (JScriptHelper.InvokeScriptMethod(doc2, funName, new string[] { selector }) as IHTMLElement);
                    }
                }
                catch (Exception e) {
                    errmsg = e.ToString();
                }
            }));

            // The apartment state has to be set before Start; setting it on a started thread
            // throws.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();

            // The error text is only used to choose null; it isn't logged or passed on.
            if (errmsg != null)
                return null;
            return _ele;
        }

        /// <summary>
        /// Works the same way as QueryElement with RPAQuerySelectorAll, returning the
        /// querySelectorAll result as a children collection, or null on failure or when the cast
        /// fails.
        /// </summary>
        public static IHTMLDOMChildrenCollection QueryElementAll(IHTMLDocument2 doc2, string selector)
        {
            IHTMLDOMChildrenCollection _coll = null;
            string errmsg = null;
            Thread thread = new Thread(new ThreadStart(() =>
            {
                try {
                    string funName = "RPAQuerySelectorAll";
                    bool b = JScriptHelper.QueryScriptMethod(doc2, funName);
                    if (b == false) {
                        string funstr = "function RPAQuerySelectorAll(a){return document.querySelectorAll(a);}";
                        string errmsg0;
                        if (JScriptHelper.ExecScript(doc2, funstr, out errmsg0) == false) {
                            throw new Exception(errmsg0);
                        }
                        _coll = JScriptHelper.InvokeScriptMethod(doc2, funName, new string[] { selector }) as IHTMLDOMChildrenCollection;
                    }
                    else {
                        _coll = (JScriptHelper.InvokeScriptMethod(doc2, funName, new string[] { selector }) as IHTMLDOMChildrenCollection);
                    }
                }
                catch (Exception e) {
                    errmsg = e.ToString();
                }
            }));

            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();

            if (errmsg != null)
                return null;
            return _coll;
        }

        /// <summary>
        /// Reads svcVersion under HKLM and returns its leading run of digits as an integer, e.g.
        /// "10.5" gives 10; returns 0 when the value is absent.
        /// </summary>
        public static int GetIexplorerVersion()
        {
            int ver = 0;
            object o = null;
            RegistryHelp.GetRegQueryValue(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Microsoft\Internet Explorer", "svcVersion", ref o);
            if (o != null) {
                var o1 = (o as string).ToList();
                string s = "";
                for (int i = 0; i < o1.Count; i++) {
                    // Digits are gathered up to the first non-digit, so only the major part before
                    // the first dot is kept.
                    if ('0' <= o1[i] && o1[i] <= '9') {
                        s += o1[i].ToString();
                    }
                    else {
                        break;
                    }
                }
                ver = Convert.ToInt32(s);
            }
            return ver;
        }

        /// <summary>
        /// Builds a CSS path from _ele up to the html element by prepending one step per level and
        /// recursing on parentElement; the caller passes null or an existing suffix in selector.
        /// Each step joins tag, #id, .classes, [name] and [type] with a position, using
        /// :nth-of-type above version 8 and a :first-child+ sibling chain otherwise. The walk ends
        /// at html, which is prepended bare, or at an element with no parent, whose step is not
        /// added.
        /// </summary>
        public static void GetCssSelector(IHTMLElement _ele, ref string selector)
        {
            if (_ele == null)
                return;
            // html ends the recursion without position or attributes, so every complete path
            // starts with it.
            if (_ele.tagName.ToLower() == "html") {
                // 解决selector为null的问题
                if (selector != null && selector.Length > 0)
                    selector = _ele.tagName + " > " + selector;
                else
                    selector = _ele.tagName;
                return;
            }

            // The registry is read again at each level of the recursion.
            int ver = HtmlElementHelper.GetIexplorerVersion();

            string tagstr_w_id = _ele.tagName;
            if (_ele.id != null && _ele.id.Length > 0) {
                tagstr_w_id += "#" + _ele.id;
            }

            if (_ele.className != null && _ele.className.Length > 0) {
                // className can hold several classes separated by whitespace; empty pieces from
                // repeated separators are skipped, so "a  b" becomes ".a.b".
                char[] ca = { ' ', '\t', '\r', '\n' };
                var strarr = _ele.className.Split(ca);
                for (int i = 0; i < strarr.Length; i++) {
                    if (strarr[i] != null && strarr[i].Length > 0)
                        tagstr_w_id += "." + strarr[i];
                }
            }

            // 零散的细节
            try {
                // A non-string or empty name adds nothing, and any exception is ignored so the
                // selector is still built without the attribute.
                var o = _ele.getAttribute("name", 0);
                if (o != null) {
                    string s = (o as string);
                    if (s != null && s.Length > 0)
                        tagstr_w_id += "[name=\"" + s + "\"]";
                }
            }
            catch (Exception) {

            }
            try {
                // type is handled the same way, giving steps such as INPUT[name="q"][type="text"].
                var o = _ele.getAttribute("type", 0);
                if (o != null) {
                    string s = (o as string);
                    if (s != null && s.Length > 0)
                        tagstr_w_id += "[type=\"" + s + "\"]";
                }
            }
            catch (Exception) {

            }

            if (_ele.parentElement != null) {
                if (ver > 8) {
                    int index = 0;
                    // The position counts only siblings with the same tag name, compared
                    // case-insensitively, up to and including _ele; e.g. a DIV preceded by a P and
                    // a DIV gets :nth-of-type(2).
                    var child = (IHTMLElementCollection)_ele.parentElement.children;
                    for (int i = 0; i < child.length; i++) {
                        var z = (IHTMLElement)child.item(i, Type.Missing);
                        if (z.tagName.ToLower() == _ele.tagName.ToLower()) {
                            index += 1;

                            // The loop stops at _ele itself, so later siblings with the same tag
                            // are not counted.
                            if (z == _ele) {
                                tagstr_w_id += ":nth-of-type(" + index.ToString() + ")";
                                break;
                            }
                        }
                    }

                    // Joining with " > " keeps a child combinator between each parent and its
                    // child, and the parent's step is prepended on the recursive call.
                    if (selector != null && selector.Length > 0)
                        selector = tagstr_w_id + " > " + selector;
                    else
                        selector = tagstr_w_id;

                    GetCssSelector(_ele.parentElement, ref selector);
                }
                else {
                    // Version 8 and earlier describe the position as the first child followed by a
                    // "+" chain. For the third child this gives "TAG:first-child+TAG+TAG#id.cls",
                    // built from the tags of the siblings up to the element, which keeps its own
                    // id, classes and attributes.
                    string own = tagstr_w_id;
                    var child = (IHTMLElementCollection)_ele.parentElement.children;
                    for (int i = 0; i < child.length; i++) {
                        var z = (IHTMLElement)child.item(i, Type.Missing);
                        string part = z == _ele ? own : z.tagName;
                        if (i == 0) {
                            tagstr_w_id = part + ":first-child";
                        }
                        else {
                            tagstr_w_id += "+" + part; // ie8及以下不支持nth-of-type
                        }

                        // Stopping at _ele keeps later siblings out of the chain; if _ele is the
                        // first child, the step is just its own part with :first-child.
                        if (z == _ele) {
                            break;
                        }
                    }

                    if (selector != null && selector.Length > 0)
                        selector = tagstr_w_id + " > " + selector;
                    else
                        selector = tagstr_w_id;
                    GetCssSelector(_ele.parentElement, ref selector);
                }
            }
        }
        /// <summary>
        /// This pair of IIDs is passed to IServiceProvider.QueryService in GetDocument to reach the
        /// browser object behind a frame window.
        /// </summary>
        static public Guid IID_IWebBrowser2 = new Guid("D30C1661-CDAF-11D0-8A3E-00C04FC9E26E");
        static public Guid IID_IWebBrowserApp = new Guid("0002DF05-0000-0000-C000-000000000046");
        // {332C4427-26CB-11D0-B483-00C04FD90119}
        public static Guid IHTMLWindow2_UUID = new Guid("332C4427-26CB-11D0-B483-00C04FD90119");

        /// <summary>
        /// Returns the document reached by walking frames, a JSON array such as
        /// [{"index":1},{"index":0}] in which each entry picks a frame of the document reached so
        /// far. Null or empty input, or an empty array, returns the top document. An entry without
        /// index, an index at or past the frame count, or a frame whose document can't be obtained
        /// returns null.
        /// </summary>
        public static IHTMLDocument2 GetDocument(SHDocVw.InternetExplorer _ie, string frames)
        {
            IHTMLDocument2 ihd2 = (_ie.Document as IHTMLDocument2);
            if (frames == null)
                return ihd2;
            if (frames.Length == 0)
                return ihd2;
            JArray jarr = JArray.Parse(frames);
            if (jarr == null)
                return ihd2;
            if (jarr.Count == 0)
                return ihd2;

            IHTMLDocument2 resultDoc = ihd2;
            for (int i = 0; i < jarr.Count; i++) {
                JObject o = (JObject)jarr[i];
                if (o != null && o["index"] != null) {
                    // index is a position within resultDoc.frames, the same value TraverseFrames
                    // stores for each frame.
                    int index = o.Value<int>("index");
                    if (resultDoc.frames != null && index < resultDoc.frames.length) {
                        IHTMLDocument2 doc = null;
                        var win = (IHTMLWindow2)resultDoc.frames.item(index);
                        // 同域名下的iframe，用这个方法获取是正常的但是跨域的iframe不存在document这个属性，所以抛异常
                        try {
                            doc = win.document;
                        }
                        catch (Exception ee) {
                            Console.WriteLine(ee.ToString());
                        }
                        if (doc == null) {
                            // When reading document fails, the frame window is asked through
                            // IServiceProvider for its browser object, and the document is taken
                            // from that object.
                            try {
                                object o1 = null;
                                var isp = (IServiceProvider)win;
                                isp.QueryService(ref HtmlElementHelper.IID_IWebBrowserApp, ref HtmlElementHelper.IID_IWebBrowser2, out o1);
                                var web = (IWebBrowser2)o1;
                                doc = web.Document as IHTMLDocument2;
                            }
                            catch (Exception ee) {
                                Console.WriteLine(ee.ToString());
                            }
                        }
                        // Each step replaces resultDoc, so the next entry indexes the frames of
                        // the document just reached.
                        if (doc != null)
                            resultDoc = doc;
                        else {
                            return null;
                        }
                    }
                    else {
                        return null;
                    }
                }
                else {
                    return null;
                }
            }
            return resultDoc;
        }
    }

}
