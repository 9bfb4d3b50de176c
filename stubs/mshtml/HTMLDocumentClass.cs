// Stands in for Internet Explorer's HTML document (mshtml.HTMLDocumentClass): the page the browser
// loaded, parsed by HtmlAgilityPack into a document object model that the toolbar reads and changes.
// As in Internet Explorer, calls from other threads are serialized on the document.
using System;
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;

namespace mshtml
{
    public class HTMLDocumentClass : HTMLDocument
    {
        internal readonly HtmlDocument Dom = new HtmlDocument();
        private readonly string contentType;

        public HTMLDocumentClass() : this(string.Empty, "text/html")
        {
        }

        // The browser's load of a page: its source and the Content-Type it came with.
        public HTMLDocumentClass(string source, string contentType)
        {
            this.contentType = contentType ?? string.Empty;
            Dom.LoadHtml(source ?? string.Empty);
            // Like Internet Explorer's, the document always has a head and (unless it is a frameset) a body.
            HtmlNode root = Dom.DocumentNode.Descendants("html").FirstOrDefault() ?? Dom.DocumentNode;
            if (!Dom.DocumentNode.Descendants("head").Any())
                root.PrependChild(Dom.CreateElement("head"));
            if (!Dom.DocumentNode.Descendants("body").Any() && !Dom.DocumentNode.Descendants("frameset").Any())
                root.AppendChild(Dom.CreateElement("body"));
        }

        // Internet Explorer names the document's file type: "HTML Document" for a page, else the type's name.
        public string mimeType
        {
            get
            {
                string type = contentType.Split(';')[0].Trim().ToLowerInvariant();
                if (type == "text/html" || type == "application/xhtml+xml")
                    return "HTML Document";
                return type.Substring(type.IndexOf('/') + 1).ToUpperInvariant() + " File";
            }
        }

        public string title
        {
            get
            {
                lock (Dom)
                {
                    HtmlNode node = Dom.DocumentNode.Descendants("title").FirstOrDefault();
                    return node == null ? string.Empty : HtmlEntity.DeEntitize(node.InnerText).Trim();
                }
            }
        }

        public IHTMLElementCollection getElementsByTagName(string v)
        {
            lock (Dom)
                return new HTMLElementCollection(this, Dom.DocumentNode.Descendants(v.ToLowerInvariant()).ToList());
        }

        public IHTMLElement getElementById(string v)
        {
            lock (Dom)
                return Wrap(Dom.DocumentNode.Descendants().FirstOrDefault(n => n.NodeType == HtmlNodeType.Element && n.GetAttributeValue("id", null) == v));
        }

        public IHTMLElement createElement(string eTag)
        {
            lock (Dom)
                return Wrap(Dom.CreateElement(eTag.ToLowerInvariant()));
        }

        internal HTMLElementClass Wrap(HtmlNode node)
        {
            if (node == null)
                return null;
            switch (node.Name)
            {
                case "head": return new HTMLHeadElementClass(this, node);
                case "body": return new HTMLBodyClass(this, node);
                case "div": return new HTMLDivElementClass(this, node);
                case "script": return new HTMLScriptElementClass(this, node);
                case "link": return new HTMLLinkElementClass(this, node);
                case "input": return new HTMLInputElementClass(this, node);
                case "textarea": return new HTMLTextAreaElementClass(this, node);
                case "base": return new HTMLBaseElementClass(this, node);
                default: return new HTMLElementClass(this, node);
            }
        }
    }

    internal class HTMLElementCollection : IHTMLElementCollection
    {
        private readonly HTMLDocumentClass owner;
        private readonly List<HtmlNode> nodes;

        internal HTMLElementCollection(HTMLDocumentClass owner, List<HtmlNode> nodes)
        {
            this.owner = owner;
            this.nodes = nodes;
        }

        public int length
        {
            get { return nodes.Count; }
        }

        public object item(object name, object index)
        {
            int i = Convert.ToInt32(index);
            return i >= 0 && i < nodes.Count ? owner.Wrap(nodes[i]) : null;
        }
    }
}
