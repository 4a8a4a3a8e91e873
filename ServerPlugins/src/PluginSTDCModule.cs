/*
 * Wraps a native DLL as a plug-in module: the constructor loads it with LoadLibrary, and each
 * IEltaRenSupport override fetches the export of the same name through Export, which turns it into
 * a stdcall delegate once and caches it, then forwards the arguments. Strings cross as BSTRs and
 * bools as 4-byte Win32 BOOLs, as the delegate declarations set out, so each export must match its
 * delegate's signature. A missing export is found only when its call is first made, not at load.
 * The cache is locked, so calls may come from several threads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ServerPlugins
{
    /// <summary>
    /// A native ("stdc") plug-in module: a DLL exporting the IEltaRenSupport calls as stdcall
    /// functions under the same names, strings passed and returned as BSTRs like IEPort.dll's.
    /// </summary>
    class PluginSTDCModule : PluginModule
    {
        /// <summary>
        /// Resolves to LoadLibraryW because CharSet is Unicode, so paths with non-ANSI characters
        /// load. SetLastError lets the constructor read the failure code with
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        /// <summary>
        /// Export names in a DLL are byte strings, so the name is marshaled as ANSI; kernel32 has
        /// only this one form of GetProcAddress.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

        /// <summary>
        /// Each delegate mirrors one export, and StdCall fixes the calling convention. A BStr
        /// return makes the marshaler copy the returned BSTR into a managed string and free it with
        /// SysFreeString, so the DLL must allocate the result as a BSTR and give up ownership; a
        /// null BSTR comes back as null.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        private delegate string ElementRectFromPointProc(IntPtr hWnd, int x, int y);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        private delegate string ElementCacheIdFromPointProc(IntPtr hWnd, int x, int y, int x0, int y0);

        /// <summary>
        /// The marshaler allocates a BStr parameter for the call and frees it when the call
        /// returns, so the DLL must not keep or free it. A null string goes over as a null BSTR.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        private delegate string ElementCacheIdFromSelectorProc(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string szSelector);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        private delegate string GetElementSelectorProc(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string szCacheId);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        private delegate string GetElementParentIdProc(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string szCacheId);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        private delegate string GetElementItemsProc(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string szCacheId);

        /// <summary>
        /// iMode crosses as a plain 32-bit int; no values for it are checked or defined on this
        /// side.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        private delegate string GetElementSelectedItemsProc(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string szCacheId, int iMode);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        private delegate string GetElementTextInfoProc(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string szCacheId);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        private delegate string GetElementValueProc(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string szCacheId);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        private delegate string GetElementChildrenProc(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string szCacheId);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        private delegate string GetElementCheckedProc(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string szCacheId);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        private delegate string GetRectangleFromElemProc(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string szCacheId);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        private delegate string GetElementAttributeProc(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string szCacheId, [MarshalAs(UnmanagedType.BStr)] string attrName);

        /// <summary>
        /// Void exports have no return marshaling. UnmanagedType.Bool sends bAsync as a 4-byte
        /// BOOL, 1 for true and 0 for false, not as a one-byte bool.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void ClickElementProc(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string szCacheId, [MarshalAs(UnmanagedType.Bool)] bool bAsync);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void SetElementCheckedProc(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string szCacheId, [MarshalAs(UnmanagedType.Bool)] bool bChecked, [MarshalAs(UnmanagedType.Bool)] bool bAsync);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void SetElementFocusProc(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string szCacheId);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void SetElementSelectedItemsProc(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string szCacheId, [MarshalAs(UnmanagedType.BStr)] string szItemText, int iMode);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void SetElementValueProc(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string szCacheId, [MarshalAs(UnmanagedType.BStr)] string value, [MarshalAs(UnmanagedType.Bool)] bool bAppend);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void SetElementAttributeProc(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string szCacheId, [MarshalAs(UnmanagedType.BStr)] string attrName, [MarshalAs(UnmanagedType.BStr)] string attrValue);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void ScrollIntoViewProc(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string szCacheId);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        private delegate string GetElementCssProc(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string szCacheId, [MarshalAs(UnmanagedType.BStr)] string cssName);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        private delegate string OnFindExtractPatternProc(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string customId1, [MarshalAs(UnmanagedType.BStr)] string customId2);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        private delegate string OnGetTableInfoProc(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string customId);

        /// <summary>
        /// The only string-returning export with a bool argument: isTable is sent as a 4-byte BOOL
        /// between the two BSTRs, in the export's parameter order.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        private delegate string OnExtractDataByPatternProc(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string rootCustomId, [MarshalAs(UnmanagedType.Bool)] bool isTable, [MarshalAs(UnmanagedType.BStr)] string sColumns);

        /// <summary>
        /// HMODULE from LoadLibrary. It is non-zero once the constructor returns, and every
        /// GetProcAddress lookup uses it.
        /// </summary>
        private readonly IntPtr _module;
        /// <summary>
        /// Maps export name to delegate and is filled lazily by Export. The stored delegates stay
        /// reachable as long as this object does, and the dictionary is touched only under its own
        /// lock.
        /// </summary>
        private readonly Dictionary<string, Delegate> _exports = new Dictionary<string, Delegate>();

        /// <summary>
        /// The base constructor stores the descriptive fields first, then the DLL is loaded. If
        /// LoadLibrary fails, a Win32Exception carrying the last error code, with the path as its
        /// message, is thrown, so no instance exists with a zero module handle.
        /// </summary>
        public PluginSTDCModule(string[] keyClasses, string[] mixedModeClasses, string processFilter, string selectorField, string dllPath)
            : base(keyClasses, mixedModeClasses, processFilter, selectorField)
        {
            _module = LoadLibrary(dllPath);
            if (_module == IntPtr.Zero)
                throw new Win32Exception(Marshal.GetLastWin32Error(), dllPath);
        }

        /// <summary>The module's export of that name, looked up once.</summary>
        private T Export<T>(string name) where T : class
        {
            // The lock spans the lookup, GetProcAddress and the insert, so two threads asking for
            // the same export at once create one delegate instead of racing on the dictionary.
            lock (_exports)
            {
                Delegate export;
                if (!_exports.TryGetValue(name, out export))
                {
                    // A missing export throws EntryPointNotFoundException naming it. Nothing is
                    // cached in that case, so each later call retries the lookup and throws again.
                    IntPtr proc = GetProcAddress(_module, name);
                    if (proc == IntPtr.Zero)
                        throw new EntryPointNotFoundException(name);
                    // Builds a delegate of type T over the raw function pointer; T's attributes
                    // decide the calling convention and how each argument is marshaled.
                    export = Marshal.GetDelegateForFunctionPointer(proc, typeof(T));
                    _exports[name] = export;
                }
                // The cache is keyed by name alone, so the cast relies on each name always being
                // asked for with one delegate type, as every override below does.
                return export as T;
            }
        }

        /// <summary>
        /// Each override has the same shape: fetch the cached export under its own name and invoke
        /// it with the arguments unchanged. The first call of a name pays for GetProcAddress; later
        /// calls cost only a dictionary hit under the lock.
        /// </summary>
        public override string ElementRectFromPoint(IntPtr hWnd, int x, int y)
        {
            return Export<ElementRectFromPointProc>("ElementRectFromPoint")(hWnd, x, y);
        }

        public override string ElementCacheIdFromPoint(IntPtr hWnd, int x, int y, int x0, int y0)
        {
            return Export<ElementCacheIdFromPointProc>("ElementCacheIdFromPoint")(hWnd, x, y, x0, y0);
        }

        public override string ElementCacheIdFromSelector(IntPtr hWnd, string szSelector)
        {
            return Export<ElementCacheIdFromSelectorProc>("ElementCacheIdFromSelector")(hWnd, szSelector);
        }

        public override string GetElementSelector(IntPtr hWnd, string szCacheId)
        {
            return Export<GetElementSelectorProc>("GetElementSelector")(hWnd, szCacheId);
        }

        public override string GetElementParentId(IntPtr hWnd, string szCacheId)
        {
            return Export<GetElementParentIdProc>("GetElementParentId")(hWnd, szCacheId);
        }

        public override string GetElementItems(IntPtr hWnd, string szCacheId)
        {
            return Export<GetElementItemsProc>("GetElementItems")(hWnd, szCacheId);
        }

        public override string GetElementSelectedItems(IntPtr hWnd, string szCacheId, int iMode)
        {
            return Export<GetElementSelectedItemsProc>("GetElementSelectedItems")(hWnd, szCacheId, iMode);
        }

        public override string GetElementTextInfo(IntPtr hWnd, string szCacheId)
        {
            return Export<GetElementTextInfoProc>("GetElementTextInfo")(hWnd, szCacheId);
        }

        public override string GetElementValue(IntPtr hWnd, string szCacheId)
        {
            return Export<GetElementValueProc>("GetElementValue")(hWnd, szCacheId);
        }

        public override string GetElementChildren(IntPtr hWnd, string szCacheId)
        {
            return Export<GetElementChildrenProc>("GetElementChildren")(hWnd, szCacheId);
        }

        public override string GetElementChecked(IntPtr hWnd, string szCacheId)
        {
            return Export<GetElementCheckedProc>("GetElementChecked")(hWnd, szCacheId);
        }

        public override string GetRectangleFromElem(IntPtr hWnd, string szCacheId)
        {
            return Export<GetRectangleFromElemProc>("GetRectangleFromElem")(hWnd, szCacheId);
        }

        public override string GetElementAttribute(IntPtr hWnd, string szCacheId, string attrName)
        {
            return Export<GetElementAttributeProc>("GetElementAttribute")(hWnd, szCacheId, attrName);
        }

        /// <summary>
        /// The void exports use the same lookup; any exception from Export surfaces before the
        /// native function is entered.
        /// </summary>
        public override void ClickElement(IntPtr hWnd, string szCacheId, bool bAsync)
        {
            Export<ClickElementProc>("ClickElement")(hWnd, szCacheId, bAsync);
        }

        public override void SetElementChecked(IntPtr hWnd, string szCacheId, bool bChecked, bool bAsync)
        {
            Export<SetElementCheckedProc>("SetElementChecked")(hWnd, szCacheId, bChecked, bAsync);
        }

        public override void SetElementFocus(IntPtr hWnd, string szCacheId)
        {
            Export<SetElementFocusProc>("SetElementFocus")(hWnd, szCacheId);
        }

        public override void SetElementSelectedItems(IntPtr hWnd, string szCacheId, string szItemText, int iMode)
        {
            Export<SetElementSelectedItemsProc>("SetElementSelectedItems")(hWnd, szCacheId, szItemText, iMode);
        }

        public override void SetElementValue(IntPtr hWnd, string szCacheId, string value, bool bAppend)
        {
            Export<SetElementValueProc>("SetElementValue")(hWnd, szCacheId, value, bAppend);
        }

        public override void SetElementAttribute(IntPtr hWnd, string szCacheId, string attrName, string attrValue)
        {
            Export<SetElementAttributeProc>("SetElementAttribute")(hWnd, szCacheId, attrName, attrValue);
        }

        public override void ScrollIntoView(IntPtr hWnd, string szCacheId)
        {
            Export<ScrollIntoViewProc>("ScrollIntoView")(hWnd, szCacheId);
        }

        public override string GetElementCss(IntPtr hWnd, string szCacheId, string cssName)
        {
            return Export<GetElementCssProc>("GetElementCss")(hWnd, szCacheId, cssName);
        }

        /// <summary>
        /// The three extraction calls are looked up like the rest, so a DLL that lacks them still
        /// serves every other call until one of these is made.
        /// </summary>
        public override string OnFindExtractPattern(IntPtr hWnd, string customId1, string customId2)
        {
            return Export<OnFindExtractPatternProc>("OnFindExtractPattern")(hWnd, customId1, customId2);
        }

        public override string OnGetTableInfo(IntPtr hWnd, string customId)
        {
            return Export<OnGetTableInfoProc>("OnGetTableInfo")(hWnd, customId);
        }

        public override string OnExtractDataByPattern(IntPtr hWnd, string rootCustomId, bool isTable, string sColumns)
        {
            return Export<OnExtractDataByPatternProc>("OnExtractDataByPattern")(hWnd, rootCustomId, isTable, sColumns);
        }
    }
}
