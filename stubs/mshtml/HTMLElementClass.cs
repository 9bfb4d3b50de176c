// Stands in for Internet Explorer's HTML elements (mshtml's HTML*ElementClass): each wraps a node of
// the page's document object model; one class per kind of element, so a cast to the wrong kind fails
// as it does in Internet Explorer.
using System;
using System.Linq;
using HtmlAgilityPack;

namespace mshtml
{
    public class HTMLElementClass : IHTMLElement, IHTMLDOMNode
    {
        internal readonly HTMLDocumentClass Owner;
        internal readonly HtmlNode Node;

        internal HTMLElementClass(HTMLDocumentClass owner, HtmlNode node)
        {
            Owner = owner;
            Node = node;
        }

        internal string Get(string attribute)
        {
            lock (Owner.Dom)
                return Node.GetAttributeValue(attribute, string.Empty);
        }

        internal void Set(string attribute, string value)
        {
            lock (Owner.Dom)
                Node.SetAttributeValue(attribute, value);
        }

        // Text content (of a script or text area): kept as one text node, entities as in a page.
        internal string Text
        {
            get { lock (Owner.Dom) return HtmlEntity.DeEntitize(Node.InnerHtml); }
            set
            {
                lock (Owner.Dom)
                {
                    Node.RemoveAllChildren();
                    Node.AppendChild(Owner.Dom.CreateTextNode(HtmlEntity.Entitize(value ?? string.Empty, true, true)));
                }
            }
        }

        /// <summary>
        /// Write-only in this stub, while Internet Explorer's id can also be read.
        /// </summary>
        public string id
        {
            set { Set("id", value); }
        }

        public IHTMLStyle style
        {
            get { return new HTMLStyle(this); }
        }

        /// <summary>
        /// Write-only in this stub; Internet Explorer also returns the inner markup.
        /// </summary>
        public string innerHTML
        {
            set { lock (Owner.Dom) Node.InnerHtml = value; }
        }

        public string outerHTML
        {
            get { lock (Owner.Dom) return Node.OuterHtml; }
        }

        /// <summary>
        /// A node that is not one of these element classes fails the cast here, whereas Internet
        /// Explorer also appends text nodes.
        /// </summary>
        public IHTMLDOMNode appendChild(IHTMLDOMNode newChild)
        {
            lock (Owner.Dom)
                Node.AppendChild(((HTMLElementClass)newChild).Node);
            return newChild;
        }
    }

    // The element's inline style: its "style" attribute.
    internal class HTMLStyle : IHTMLStyle
    {
        private readonly HTMLElementClass element;

        internal HTMLStyle(HTMLElementClass element)
        {
            this.element = element;
        }

        /// <summary>
        /// An empty value still appends a display declaration with nothing after the colon, whereas
        /// Internet Explorer removes the declaration.
        /// </summary>
        public string display
        {
            set
            {
                string[] others = element.Get("style").Split(';')
                    .Where(d => d.Trim().Length > 0 && !d.Split(':')[0].Trim().Equals("display", StringComparison.OrdinalIgnoreCase))
                    .ToArray();
                element.Set("style", string.Join(";", others.Concat(new[] { "display: " + value })));
            }
        }
    }

    public class HTMLHeadElementClass : HTMLElementClass, IHTMLHeadElement
    {
        internal HTMLHeadElementClass(HTMLDocumentClass owner, HtmlNode node) : base(owner, node) { }
    }

    public class HTMLBodyClass : HTMLElementClass, IHTMLBodyElement
    {
        internal HTMLBodyClass(HTMLDocumentClass owner, HtmlNode node) : base(owner, node) { }
    }

    public class HTMLDivElementClass : HTMLElementClass, IHTMLDivElement
    {
        internal HTMLDivElementClass(HTMLDocumentClass owner, HtmlNode node) : base(owner, node) { }
    }

    public class HTMLScriptElementClass : HTMLElementClass, IHTMLScriptElement
    {
        internal HTMLScriptElementClass(HTMLDocumentClass owner, HtmlNode node) : base(owner, node) { }

        public string src
        {
            set { Set("src", value); }
        }

        public string text
        {
            set { Text = value; }
        }
    }

    public class HTMLLinkElementClass : HTMLElementClass, IHTMLLinkElement
    {
        internal HTMLLinkElementClass(HTMLDocumentClass owner, HtmlNode node) : base(owner, node) { }

        public string rel
        {
            set { Set("rel", value); }
        }

        public string type
        {
            set { Set("type", value); }
        }

        public string href
        {
            set { Set("href", value); }
        }
    }

    public class HTMLInputElementClass : HTMLElementClass, IHTMLInputElement
    {
        internal HTMLInputElementClass(HTMLDocumentClass owner, HtmlNode node) : base(owner, node) { }

        public string value
        {
            get { return Get("value"); }
            set { Set("value", value); }
        }
    }

    public class HTMLTextAreaElementClass : HTMLElementClass, IHTMLTextAreaElement
    {
        internal HTMLTextAreaElementClass(HTMLDocumentClass owner, HtmlNode node) : base(owner, node) { }

        public string value
        {
            get { return Text; }
            set { Text = value; }
        }
    }

    public class HTMLBaseElementClass : HTMLElementClass, IHTMLBaseElement
    {
        internal HTMLBaseElementClass(HTMLDocumentClass owner, HtmlNode node) : base(owner, node) { }

        public string href
        {
            get { return Get("href"); }
        }
    }
}
