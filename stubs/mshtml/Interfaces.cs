// Stands in for Internet Explorer's HTML document object model (mshtml): the interfaces of the
// document, its element collections and elements that the Melsatia toolbar button (036) calls.
namespace mshtml
{
    public interface HTMLDocument
    {
        string mimeType { get; }
        string title { get; } // read by the example host, which plays the page script's part
        IHTMLElementCollection getElementsByTagName(string v);
        IHTMLElement getElementById(string v);
        IHTMLElement createElement(string eTag);
    }

    public interface IHTMLElementCollection
    {
        int length { get; }
        // The element at index (the toolbar passes no name).
        object item(object name, object index);
    }

    public interface IHTMLDOMNode
    {
        IHTMLDOMNode appendChild(IHTMLDOMNode newChild);
    }

    public interface IHTMLStyle
    {
        string display { set; }
    }

    public interface IHTMLElement
    {
        string id { set; }
        IHTMLStyle style { get; }
        string innerHTML { set; }
        string outerHTML { get; } // read by the example host, which plays the page script's part
    }

    public interface IHTMLHeadElement { }

    public interface IHTMLBodyElement { }

    public interface IHTMLDivElement { }

    public interface IHTMLScriptElement
    {
        string src { set; }
        string text { set; }
    }

    public interface IHTMLLinkElement
    {
        string rel { set; }
        string type { set; }
        string href { set; }
    }

    public interface IHTMLInputElement
    {
        string value { get; set; }
    }

    public interface IHTMLTextAreaElement
    {
        string value { get; set; }
    }

    public interface IHTMLBaseElement
    {
        string href { get; }
    }
}
