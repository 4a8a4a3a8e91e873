/*
 * Loads a .NET plug-in assembly from a file path, picks the first exported type that implements an
 * interface named IEltaRenSupport, creates one instance of it, and forwards every element query or
 * action of the PluginModule base to that instance by late-bound name lookup. The constructor must
 * succeed before any override runs, since every call reads _modType and _obj set there. Each
 * override passes its arguments, in order, as an object array to the plug-in method of the same
 * name. Most overrides swallow any exception and return null or do nothing, while
 * ElementRectFromPoint and GetElementSelector let failures reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace ServerPlugins
{
    class PluginDotNetModule : PluginModule
    {
        /// <summary>
        /// Assembly loaded from dllPath; it is only read during construction to find the plug-in
        /// type.
        /// </summary>
        Assembly _assembly;
        /// <summary>
        /// First exported type whose interfaces include one named IEltaRenSupport; every forwarded
        /// call looks its method up on this type by name.
        /// </summary>
        Type _modType;
        /// <summary>
        /// The single plug-in instance that receives every forwarded call, so any state the plug-in
        /// keeps is shared by all calls made through this module.
        /// </summary>
        object _obj;

        /// <summary>
        /// The first four parameters go unchanged to PluginModule; dllPath goes to
        /// Assembly.LoadFile, which expects an absolute path.
        /// </summary>
        public PluginDotNetModule(string[] keyClasses, string[] mixedModeClasses, string processFilter, string selectorField, string dllPath)
            : base(keyClasses, mixedModeClasses, processFilter, selectorField)
        {
            _assembly = Assembly.LoadFile(dllPath);
            try
            {
                // Only public (exported) types are searched, in the order the assembly reports
                // them; the first match wins and later types are not examined.
                foreach (Type objType in _assembly.GetExportedTypes())
                {
                    List<String> interfaces = new List<String>();
                    // Interfaces are compared by their simple Name only, without namespace, so an
                    // interface named IEltaRenSupport in any namespace qualifies.
                    foreach (Type interfaceType in objType.GetInterfaces())
                    {
                        interfaces.Add(interfaceType.Name);
                    }
                    if (interfaces.IndexOf("IEltaRenSupport") >= 0)
                    {
                        _modType = objType;
                        break;
                    }
                }
                // Activator.CreateInstance uses the public parameterless constructor, so the
                // plug-in type needs one.
                _obj = Activator.CreateInstance(_modType);
            }
            catch (ReflectionTypeLoadException)
            {
                // The loader reports the failure and leaves this module out.
                throw;
            }
        }

        ~PluginDotNetModule()
        {
        }

        public override String ElementRectFromPoint(IntPtr hWnd, Int32 x, Int32 y)
        {
            // No try/catch here: if the plug-in method throws, InvokeMember wraps that exception
            // in a TargetInvocationException that reaches the caller. The boxed arguments are
            // matched by the default binder, so the plug-in signature must accept them in this
            // order.
            return (String)_modType.InvokeMember("ElementRectFromPoint", BindingFlags.InvokeMethod,
                                   null, _obj, new object[] { hWnd, x, y });
        }
        public override String ElementCacheIdFromPoint(IntPtr hWnd, Int32 x, Int32 y, Int32 x0, Int32 y0)
        {
            try
            {
                // Any failure ends in the catch and the caller gets null, whether the method is
                // missing, the plug-in throws, or it returns a non-string that fails the cast.
                return (String)_modType.InvokeMember("ElementCacheIdFromPoint", BindingFlags.InvokeMethod,
                                       null, _obj, new object[] { hWnd, x, y, x0, y0 });
            }
            catch (Exception)
            {

            }
            return null;
        }
        public override String ElementCacheIdFromSelector(IntPtr hWnd, String szSelector)
        {
            try
            {
                // The selector string is passed through unchanged; the plug-in alone decides how
                // to resolve it to a cache id.
                return (String)_modType.InvokeMember("ElementCacheIdFromSelector", BindingFlags.InvokeMethod,
                                       null, _obj, new object[] { hWnd, szSelector });
            }
            catch (Exception)
            {

            }
            return null;
        }
        public override String GetElementSelector(IntPtr hWnd, String szCacheId)
        {
            // Like ElementRectFromPoint, this call is not guarded, so failures propagate to the
            // caller instead of becoming null.
            return (String)_modType.InvokeMember("GetElementSelector", BindingFlags.InvokeMethod,
                                   null, _obj, new object[] { hWnd, szCacheId });
        }
        public override String GetElementParentId(IntPtr hWnd, String szCacheId)
        {
            try
            {
                return (String)_modType.InvokeMember("GetElementParentId", BindingFlags.InvokeMethod,
                                       null, _obj, new object[] { hWnd, szCacheId });
            }
            catch (Exception)
            {

            }
            return null;
        }

        public override String GetElementItems(IntPtr hWnd, String szCacheId)
        {
            try
            {
                // A null result can mean either a failure or a plug-in that returned null; callers
                // cannot tell these apart.
                return (String)_modType.InvokeMember("GetElementItems", BindingFlags.InvokeMethod,
                                       null, _obj, new object[] { hWnd, szCacheId });
            }
            catch (Exception)
            {

            }
            return null;
        }
        public override String GetElementSelectedItems(IntPtr hWnd, String szCacheId, Int32 iMode)
        {
            try
            {
                // iMode is boxed as Int32 and passed through without any range check.
                return (String)_modType.InvokeMember("GetElementSelectedItems", BindingFlags.InvokeMethod,
                                       null, _obj, new object[] { hWnd, szCacheId, iMode });
            }
            catch (Exception)
            {

            }
            return null;
        }

        public override String GetElementTextInfo(IntPtr hWnd, String szCacheId)
        {
            try
            {
                return (String)_modType.InvokeMember("GetElementTextInfo", BindingFlags.InvokeMethod,
                                       null, _obj, new object[] { hWnd, szCacheId });
            }
            catch (Exception)
            {

            }
            return null;
        }

        public override String GetElementValue(IntPtr hWnd, String szCacheId)
        {
            try
            {
                // Same pattern as the other getters: the plug-in's string result is returned as
                // is, and null on any exception.
                return (String)_modType.InvokeMember("GetElementValue", BindingFlags.InvokeMethod,
                                       null, _obj, new object[] { hWnd, szCacheId });
            }
            catch (Exception)
            {

            }
            return null;
        }
        public override String GetElementChildren(IntPtr hWnd, String szCacheId)
        {
            try
            {
                return (String)_modType.InvokeMember("GetElementChildren", BindingFlags.InvokeMethod,
                                       null, _obj, new object[] { hWnd, szCacheId });
            }
            catch (Exception)
            {

            }
            return null;
        }
        public override String GetElementChecked(IntPtr hWnd, String szCacheId)
        {
            try
            {
                // The checked state comes back as a string, in whatever form the plug-in chooses.
                return (String)_modType.InvokeMember("GetElementChecked", BindingFlags.InvokeMethod,
                                       null, _obj, new object[] { hWnd, szCacheId });
            }
            catch (Exception)
            {

            }
            return null;
        }
        public override String GetRectangleFromElem(IntPtr hWnd, String szCacheId)
        {
            try
            {
                return (String)_modType.InvokeMember("GetRectangleFromElem", BindingFlags.InvokeMethod,
                                       null, _obj, new object[] { hWnd, szCacheId });
            }
            catch (Exception)
            {

            }
            return null;
        }
        public override String GetElementAttribute(IntPtr hWnd, String szCacheId, String attrName)
        {
            try
            {
                // attrName is forwarded as given; an unknown attribute is handled entirely by the
                // plug-in.
                return (String)_modType.InvokeMember("GetElementAttribute", BindingFlags.InvokeMethod,
                                       null, _obj, new object[] { hWnd, szCacheId, attrName });
            }
            catch (Exception)
            {

            }
            return null;
        }
        public override void ClickElement(IntPtr hWnd, String szCacheId, Boolean bAsync)
        {
            try
            {
                // Void calls discard the plug-in's return value, and exceptions are swallowed, so
                // the caller gets no signal that the click failed.
                _modType.InvokeMember("ClickElement", BindingFlags.InvokeMethod,
                                       null, _obj, new object[] { hWnd, szCacheId, bAsync });
            }
            catch (Exception)
            {

            }
        }
        public override void SetElementChecked(IntPtr hWnd, String szCacheId, Boolean bChecked, Boolean bAsync)
        {
            try
            {
                // Both flags are passed as boxed Booleans in the order bChecked, then bAsync.
                _modType.InvokeMember("SetElementChecked", BindingFlags.InvokeMethod,
                                       null, _obj, new object[] { hWnd, szCacheId, bChecked, bAsync });
            }
            catch (Exception)
            {

            }
        }
        public override void SetElementFocus(IntPtr hWnd, String szCacheId)
        {
            try
            {
                _modType.InvokeMember("SetElementFocus", BindingFlags.InvokeMethod,
                                       null, _obj, new object[] { hWnd, szCacheId });
            }
            catch (Exception)
            {

            }
        }
        public override void SetElementSelectedItems(IntPtr hWnd, String szCacheId, String szItemText, Int32 iMode)
        {
            try
            {
                // szItemText and iMode go to the plug-in unchanged; it alone interprets the
                // selection mode.
                _modType.InvokeMember("SetElementSelectedItems", BindingFlags.InvokeMethod,
                                       null, _obj, new object[] { hWnd, szCacheId, szItemText, iMode });
            }
            catch (Exception)
            {

            }
        }
        public override void SetElementValue(IntPtr hWnd, String szCacheId, String value, Boolean bAppend)
        {
            try
            {
                // bAppend is forwarded so the plug-in can choose between appending and replacing
                // the value.
                _modType.InvokeMember("SetElementValue", BindingFlags.InvokeMethod,
                                       null, _obj, new object[] { hWnd, szCacheId, value, bAppend });
            }
            catch (Exception)
            {

            }
        }
        public override void SetElementAttribute(IntPtr hWnd, String szCacheId, String attrName, String attrValue)
        {
            try
            {
                // Failures are swallowed, so a caller cannot tell whether the attribute was set.
                _modType.InvokeMember("SetElementAttribute", BindingFlags.InvokeMethod,
                                       null, _obj, new object[] { hWnd, szCacheId, attrName, attrValue });
            }
            catch (Exception)
            {

            }
        }
        public override void ScrollIntoView(IntPtr hWnd, String szCacheId)
        {
            try
            {
                _modType.InvokeMember("ScrollIntoView", BindingFlags.InvokeMethod,
                                       null, _obj, new object[] { hWnd, szCacheId });
            }
            catch (Exception)
            {

            }
        }
        public override String GetElementCss(IntPtr hWnd, String szCacheId, String cssName)
        {
            try
            {
                // cssName is forwarded unchanged; null comes back on any failure.
                return (String)_modType.InvokeMember("GetElementCss", BindingFlags.InvokeMethod,
                                       null, _obj, new object[] { hWnd, szCacheId, cssName });
            }
            catch (Exception)
            {

            }
            return null;
        }

        public override String OnFindExtractPattern(IntPtr hWnd, String szCacheId1, String szCacheId2)
        {
            try
            {
                // The two sample cache ids are passed in the order given, and the plug-in returns
                // the pattern as a string.
                return (String)_modType.InvokeMember("OnFindExtractPattern", BindingFlags.InvokeMethod,
                                       null, _obj, new object[] { hWnd, szCacheId1, szCacheId2 });
            }
            catch (Exception)
            {

            }
            return null;
        }

        public override String OnGetTableInfo(IntPtr hWnd, String szCacheId)
        {
            try
            {
                // Only the root cache id is forwarded; the table description is whatever string
                // the plug-in builds.
                return (String)_modType.InvokeMember("OnGetTableInfo", BindingFlags.InvokeMethod,
                                       null, _obj, new object[] { hWnd, szCacheId});
            }
            catch (Exception)
            {

            }
            return null;
        }


        public override String OnExtractDataByPattern(IntPtr hWnd, String rootCacheId, Boolean isTable, String sColumns)
        {
            try
            {
                // sColumns is handed to the plug-in as a single string, alongside the isTable
                // flag.
                return (String)_modType.InvokeMember("OnExtractDataByPattern", BindingFlags.InvokeMethod,
                                       null, _obj, new object[] { hWnd, rootCacheId, isTable, sColumns });
            }
            catch (Exception)
            {

            }
            return null;
        }
    }
}
