using System;

namespace EltaRen
{
    /// <summary>
    /// Every member takes a window handle first. Query members return their result as a string, and
    /// action members return nothing, so an implementation has to encode structured results such as
    /// rectangles or item lists into that one string.
    /// </summary>
    internal interface IEltaRenSupport
    {
        string ElementRectFromPoint(IntPtr hWnd, int x, int y);
        /// <summary>
        /// Takes two coordinate pairs, x, y and x0, y0. The interface leaves open how an
        /// implementation relates them.
        /// </summary>
        string ElementCacheIdFromPoint(IntPtr hWnd, int x, int y, int x0, int y0);
        string ElementCacheIdFromSelector(IntPtr hWnd, string szSelector);
        string GetElementSelector(IntPtr hWnd, string szCacheId);
        string GetElementParentId(IntPtr hWnd, string szCacheId);
        string GetElementItems(IntPtr hWnd, string szCacheId);
        /// <summary>
        /// The meaning of iMode is left to the implementation; it must match the value passed to
        /// SetElementSelectedItems.
        /// </summary>
        string GetElementSelectedItems(IntPtr hWnd, string szCacheId, int iMode);
        string GetElementTextInfo(IntPtr hWnd, string szCacheId);
        string GetElementValue(IntPtr hWnd, string szCacheId);
        string GetElementChildren(IntPtr hWnd, string szCacheId);
        string GetElementChecked(IntPtr hWnd, string szCacheId);
        string GetRectangleFromElem(IntPtr hWnd, string szCacheId);
        string GetElementAttribute(IntPtr hWnd, string szCacheId, string attrName);

        void ClickElement(IntPtr hWnd, string szCacheId, bool bAsync);
        void SetElementChecked(IntPtr hWnd, string szCacheId, bool bChecked, bool bAsync);
        void SetElementFocus(IntPtr hWnd, string szCacheId);
        void SetElementSelectedItems(IntPtr hWnd, string szCacheId, string szItemText, int iMode);
        void SetElementValue(IntPtr hWnd, string szCacheId, string value, bool bAppend);
        void SetElementAttribute(IntPtr hWnd, string szCacheId, string attrName, string attrValue);       
        void ScrollIntoView(IntPtr hWnd, string szCacheId);

        string GetElementCss(IntPtr hWnd, string szCacheId, string cssName);

        /// <summary>
        /// These three members identify elements by custom id strings rather than by a cache id.
        /// </summary>
        string OnFindExtractPattern(IntPtr hWnd, string customId1, string customId2);
        string OnGetTableInfo(IntPtr hWnd, string customId);
        string OnExtractDataByPattern(IntPtr hWnd, string rootCustomId, bool isTable, string sColumns);
    }
}
