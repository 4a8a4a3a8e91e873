/*
 * Helpers for scripting an MSHTML document: running script text through the window's execScript,
 * testing whether the page's script object exposes a named member, and calling such a member by
 * late binding. Each method takes the document's IHTMLDocument2 and reports failure as false or
 * null instead of throwing.
 */
using mshtml;
using System;

namespace WebBrowserPlugin
{
    class JScriptHelper
    {
        /// <summary>
        /// doc2.Script is cast to IHTMLWindow2 to reach execScript. Any exception, including one
        /// raised by the script, returns false with its text in result; on success result stays
        /// empty and the script's value is discarded.
        /// </summary>
        public static bool ExecScript(IHTMLDocument2 doc2, string script, out string result)
        {
            result = "";
            if (doc2 == null)
                return false;
            try {
                ((IHTMLWindow2)doc2.Script).execScript(script, "JScript");
                return true;
            } catch (Exception ex) {
                result = ex.ToString();
            }
            return false;
        }

        /// <summary>
        /// Tries IDispatch.GetIDsOfNames first and, if that throws, IDispatchEx.GetDispID; the name
        /// counts as present if either call completes without throwing. A null or empty name and a
        /// null document return false.
        /// </summary>
        public static bool QueryScriptMethod(IHTMLDocument2 doc2, string funname)
        {
            if (funname == null)
                return false;
            if (funname.Length == 0)
                return false;
            if (doc2 == null)
                return false;

            bool exist = true;

            // Must be ScriptSite after IE9
            try {
                Guid pguiCatID = System.Guid.Empty;
                int cNames = 1;
                string[] rgNames = { funname };
                int invalidInt = 0;
                int[] rgDispId = { invalidInt };
                IDispatch dispatch = (IDispatch)doc2.Script;
                dispatch.GetIDsOfNames(ref pguiCatID, rgNames, cNames, 0x00000800, rgDispId);
            } catch (Exception) {
                exist = false;
            }

            // Not ScriptSite after IE9
            if (!exist) {
                try {
                    IDispatchEx dispatchEx = (IDispatchEx)doc2.Script;
                    int id;
                    dispatchEx.GetDispID(funname, 0x00000001, out id);
                    exist = true;
                } catch (Exception) {
                    exist = false;
                }
            }

            return exist;
        }

        /// <summary>
        /// Calls the member through reflection on the COM object, allowing a method call or a
        /// property read. A null result and any exception both return null, so null does not tell a
        /// missing member from one that returned nothing.
        /// </summary>
        public static object InvokeScriptMethod(IHTMLDocument2 doc2, string funname, object[] args)
        {
            if (doc2 == null)
                return null;
            if (funname == null)
                return null;

            try {
                Type t = doc2.Script.GetType();
                object o = t.InvokeMember(funname, System.Reflection.BindingFlags.InvokeMethod |
                    System.Reflection.BindingFlags.GetProperty,
                    null,
                    doc2.Script,
                    args,
                    null);
                if (o != null)
                    return o;
            } catch (Exception) {
                return null;
            }

            return null;
        }
    }
}
