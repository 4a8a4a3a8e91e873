/*
 * Implements EltaRen.IEltaRenSupport with answers built only from each call's own arguments, so a
 * caller can check which values reached the module. The point lookups and the conversions between
 * cache ids and selectors echo their input as plain text or small JSON, and chain into one
 * another: a cache id made from a point or a selector can be handed back to GetElementSelector.
 * Every other query returns null and every action does nothing.
 */
using System;

namespace SampleModule
{
    /// <summary>A plug-in module for the tests: it answers with what it was asked.</summary>
    public class SampleSupport : EltaRen.IEltaRenSupport
    {
        /// <summary>
        /// The rectangle sits at the given point with a fixed size: x=3, y=4 gives
        /// {"x":3,"y":4,"width":10,"height":5}. hWnd is not read.
        /// </summary>
        public string ElementRectFromPoint(IntPtr hWnd, int x, int y) => "{\"x\":" + x + ",\"y\":" + y + ",\"width\":10,\"height\":5}";
        /// <summary>
        /// The cache id is the point joined by a comma, so (3,4) gives "3,4"; x0 and y0 play no
        /// part in it.
        /// </summary>
        public string ElementCacheIdFromPoint(IntPtr hWnd, int x, int y, int x0, int y0) => x + "," + y;
        /// <summary>
        /// The selector text itself serves as the cache id.
        /// </summary>
        public string ElementCacheIdFromSelector(IntPtr hWnd, string szSelector) => szSelector;
        /// <summary>
        /// The cache id is placed under "id" beside an empty "wnd" array, so "3,4" gives
        /// {"wnd":[],"id":"3,4"}.
        /// </summary>
        public string GetElementSelector(IntPtr hWnd, string szCacheId) => "{\"wnd\":[],\"id\":\"" + szCacheId + "\"}";
        /// <summary>
        /// From here on, every query answers null whatever its arguments.
        /// </summary>
        public string GetElementParentId(IntPtr hWnd, string szCacheId) => null;
        public string GetElementItems(IntPtr hWnd, string szCacheId) => null;
        public string GetElementSelectedItems(IntPtr hWnd, string szCacheId, int iMode) => null;
        public string GetElementTextInfo(IntPtr hWnd, string szCacheId) => null;
        public string GetElementValue(IntPtr hWnd, string szCacheId) => null;
        public string GetElementChildren(IntPtr hWnd, string szCacheId) => null;
        public string GetElementChecked(IntPtr hWnd, string szCacheId) => null;
        public string GetRectangleFromElem(IntPtr hWnd, string szCacheId) => null;
        public string GetElementAttribute(IntPtr hWnd, string szCacheId, string attrName) => null;
        public void ClickElement(IntPtr hWnd, string szCacheId, bool bAsync) { }
        public void SetElementChecked(IntPtr hWnd, string szCacheId, bool bChecked, bool bAsync) { }
        public void SetElementFocus(IntPtr hWnd, string szCacheId) { }
        public void SetElementSelectedItems(IntPtr hWnd, string szCacheId, string szItemText, int iMode) { }
        public void SetElementValue(IntPtr hWnd, string szCacheId, string value, bool bAppend) { }
        public void SetElementAttribute(IntPtr hWnd, string szCacheId, string attrName, string attrValue) { }
        public void ScrollIntoView(IntPtr hWnd, string szCacheId) { }
        public string GetElementCss(IntPtr hWnd, string szCacheId, string cssName) => null;
        public string OnFindExtractPattern(IntPtr hWnd, string customId1, string customId2) => null;
        public string OnGetTableInfo(IntPtr hWnd, string customId) => null;
        public string OnExtractDataByPattern(IntPtr hWnd, string rootCustomId, bool isTable, string sColumns) => null;
    }
}
