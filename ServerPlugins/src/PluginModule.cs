/*
 * Describes one plug-in module as data fixed at construction (the window classes, mixed-mode
 * classes, process filter and selector field) and leaves every IEltaRenSupport call abstract. A
 * subclass, such as the native-DLL one, supplies how each call reaches the module. Callers read
 * the properties to choose the module that serves a window, then make the element calls on it.
 */
using System;

namespace ServerPlugins
{
    /// <summary>
    /// One plug-in module from a support folder: the IEltaRenSupport calls into the module, and
    /// what its config.json says about the windows it serves.
    /// </summary>
    abstract class PluginModule : EltaRen.IEltaRenSupport
    {
        /// <summary>
        /// Stores the arguments as given, with no checks, so null or empty arrays pass through. The
        /// arrays are shared with the caller rather than copied, so later changes to them show
        /// through the properties. The get-only properties cannot be reassigned after this.
        /// </summary>
        protected PluginModule(string[] keyClasses, string[] mixedModeClasses, string processFilter, string selectorField)
        {
            KeyClasses = keyClasses;
            MixedModeClasses = mixedModeClasses;
            ProcessFilter = processFilter;
            SelectorField = selectorField;
        }

        /// <summary>Window classes, with * and ? wildcards, that the module serves.</summary>
        public string[] KeyClasses { get; }

        /// <summary>Window classes whose elements may also be recorded as desktop ones.</summary>
        public string[] MixedModeClasses { get; }

        /// <summary>The process names the module serves; it also names the module.</summary>
        public string ProcessFilter { get; }

        public string SelectorField { get; }

        /// <summary>
        /// Every call takes the target window handle first. String-returning calls hand back the
        /// module's text as is. The void calls return no status, so a subclass can signal failure
        /// to the caller only by throwing.
        /// </summary>
        public abstract string ElementRectFromPoint(IntPtr hWnd, int x, int y);
        public abstract string ElementCacheIdFromPoint(IntPtr hWnd, int x, int y, int x0, int y0);
        public abstract string ElementCacheIdFromSelector(IntPtr hWnd, string szSelector);
        public abstract string GetElementSelector(IntPtr hWnd, string szCacheId);
        public abstract string GetElementParentId(IntPtr hWnd, string szCacheId);
        public abstract string GetElementItems(IntPtr hWnd, string szCacheId);
        public abstract string GetElementSelectedItems(IntPtr hWnd, string szCacheId, int iMode);
        public abstract string GetElementTextInfo(IntPtr hWnd, string szCacheId);
        public abstract string GetElementValue(IntPtr hWnd, string szCacheId);
        public abstract string GetElementChildren(IntPtr hWnd, string szCacheId);
        public abstract string GetElementChecked(IntPtr hWnd, string szCacheId);
        public abstract string GetRectangleFromElem(IntPtr hWnd, string szCacheId);
        public abstract string GetElementAttribute(IntPtr hWnd, string szCacheId, string attrName);
        public abstract void ClickElement(IntPtr hWnd, string szCacheId, bool bAsync);
        public abstract void SetElementChecked(IntPtr hWnd, string szCacheId, bool bChecked, bool bAsync);
        public abstract void SetElementFocus(IntPtr hWnd, string szCacheId);
        public abstract void SetElementSelectedItems(IntPtr hWnd, string szCacheId, string szItemText, int iMode);
        public abstract void SetElementValue(IntPtr hWnd, string szCacheId, string value, bool bAppend);
        public abstract void SetElementAttribute(IntPtr hWnd, string szCacheId, string attrName, string attrValue);
        public abstract void ScrollIntoView(IntPtr hWnd, string szCacheId);
        public abstract string GetElementCss(IntPtr hWnd, string szCacheId, string cssName);
        public abstract string OnFindExtractPattern(IntPtr hWnd, string customId1, string customId2);
        public abstract string OnGetTableInfo(IntPtr hWnd, string customId);
        public abstract string OnExtractDataByPattern(IntPtr hWnd, string rootCustomId, bool isTable, string sColumns);
    }
}
