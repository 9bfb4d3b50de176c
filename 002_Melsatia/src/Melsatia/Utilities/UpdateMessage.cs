/*
 * Holds one update message as six plain strings (ID, title, link text, link URLs, pack URL and a
 * text snippet) that callers fill in and read back through properties.
 */
using System.Runtime.CompilerServices;

namespace Melsatia.Utilities
{
    public class UpdateMessage
    {
        #region *** Members ***
        private string id;
        private string title;
        private string linkText;
        private string linkUrls;
        private string packUrl;
        private string textSnippet;
        #endregion
        #region *** Public Properties ***
        /// <summary>
        /// Each property reads and writes its field directly with no checks, so a value never set
        /// stays null, and null or empty strings are stored exactly as given.
        /// </summary>
        public string ID
        {
            get { return this.id; }
            set { this.id = value; }
        }

        public string PackUrl
        {
            get { return this.packUrl; }
            set { this.packUrl = value; }
        }

        public string Title
        {
            get { return this.title; }
            set { this.title = value; }
        }

        public string LinkText
        {
            get { return this.linkText; }
            set { this.linkText = value; }
        }

        public string LinkUrls
        {
            get { return this.linkUrls; }
            set { this.linkUrls = value; }
        }

        public string TextSnippet
        {
            get { return this.textSnippet; }
            set { this.textSnippet = value; }
        }
        #endregion
    }
}
