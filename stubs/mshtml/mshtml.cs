// Stand-in for the mshtml interop assembly (Internet Explorer's MSHTML type library), which no
// registry serves. It declares only the interfaces and members that 001, 002 and 003 call, with
// the type library's IIDs; VARIANT members are typed dynamic, as embedded interop types show them.
// Internet Explorer itself does not exist here, so nothing implements these interfaces.
using System.Collections;
using System.Runtime.InteropServices;

namespace mshtml
{
    [ComImport, Guid("3050F1FF-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLElement
    {
        void setAttribute(string strAttributeName, object AttributeValue, int lFlags = 1);
        dynamic getAttribute(string strAttributeName, int lFlags = 0);
        /// <summary>
        /// These are read-only in this stub, while MSHTML's IHTMLElement also lets className,
        /// innerText and outerHTML be set.
        /// </summary>
        string className { get; }
        string id { get; set; }
        string tagName { get; }
        IHTMLElement parentElement { get; }
        IHTMLStyle style { get; }
        int sourceIndex { get; }
        string innerText { get; }
        string outerHTML { get; }
        dynamic children { get; }
        object document { get; }
    }

    [ComImport, Guid("3050F434-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLElement2
    {
        int scrollTop { get; set; }
        int scrollLeft { get; set; }
        IHTMLElementCollection getElementsByTagName(string v);
    }

    [ComImport, Guid("3050F21F-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLElementCollection : IEnumerable
    {
        int length { get; }
        dynamic item(object name = null, object index = null);
        dynamic tags(object tagName);
    }

    [ComImport, Guid("3050F25E-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLStyle
    {
        string cssText { get; set; }
    }

    [ComImport, Guid("332C4425-26CB-11D0-B483-00C04FD90119"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLDocument2
    {
        dynamic Script { get; }
        IHTMLElement body { get; }
        string title { get; }
        FramesCollection frames { get; }
        string url { get; }
        string cookie { get; set; }
        IHTMLElement createElement(string eTag);
    }

    [ComImport, Guid("3050F485-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLDocument3
    {
        IHTMLElement documentElement { get; }
        IHTMLElement getElementById(string v);
    }

    [ComImport, Guid("332C4426-26CB-11D0-B483-00C04FD90119"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLFramesCollection2
    {
        dynamic item(ref object pvarIndex);
        int length { get; }
    }

    [ComImport, Guid("332C4426-26CB-11D0-B483-00C04FD90119"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface FramesCollection : IHTMLFramesCollection2
    {
    }

    [ComImport, Guid("332C4427-26CB-11D0-B483-00C04FD90119"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLWindow2
    {
        IHTMLDocument2 document { get; }
        dynamic execScript(string code, string language = "JScript");
    }

    [ComImport, Guid("3050F6CF-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLWindow4
    {
        IHTMLFrameBase frameElement { get; }
    }

    [ComImport, Guid("3050F311-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLFrameBase
    {
        string src { get; }
    }

    [ComImport, Guid("3050F5DA-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLDOMNode
    {
        int nodeType { get; }
        dynamic childNodes { get; }
    }

    [ComImport, Guid("3050F5AB-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLDOMChildrenCollection
    {
        int length { get; }
        dynamic item(int index);
    }

    /// <summary>
    /// Has no members in this stub, unlike MSHTML's IHTMLAnchorElement, which exposes href and
    /// more, so code can only test for it or cast to it.
    /// </summary>
    [ComImport, Guid("3050F1DA-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLAnchorElement { }

    [ComImport, Guid("3050F205-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLLinkElement { }

    [ComImport, Guid("3050F313-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLFrameElement { }

    [ComImport, Guid("3050F315-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLIFrameElement { }

    [ComImport, Guid("3050F28B-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLScriptElement
    {
        /// <summary>
        /// These are write-only in this stub, while MSHTML's IHTMLScriptElement lets text and type
        /// be read as well.
        /// </summary>
        string text { set; }
        string type { set; }
    }

    [ComImport, Guid("3050F5D2-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLInputElement
    {
        /// <summary>
        /// Read-only in this stub; MSHTML's IHTMLInputElement also lets value be set.
        /// </summary>
        string value { get; }
    }

    [ComImport, Guid("3050F507-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface HTMLBody
    {
        IHTMLDOMNode appendChild(IHTMLDOMNode newChild);
    }

    [ComImport, Guid("3050F35C-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLScreen { }

    [ComImport, Guid("3050F84A-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLScreen2
    {
        int logicalXDPI { get; }
        int logicalYDPI { get; }
        int deviceXDPI { get; }
        int deviceYDPI { get; }
    }
}
