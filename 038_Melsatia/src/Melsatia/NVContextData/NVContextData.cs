/*
 * Holds display records for webpacks, websites, search results, channels, pages and topics, each a
 * plain set of properties filled in by its constructor. The constructors prepare display text up
 * front: most titles go through NVUtils.EscapeNVText, and shortened copies are made with the Utils
 * truncation helpers, so the properties can be read out directly. NVSearchResult also builds an
 * offline link under Utils.MELSATIA_TOKEN that carries the package, chunk, rank and double-encoded
 * query and URL values. The types share no state, and every setter stores its value without
 * further processing.
 */
using System;
using System.Collections;
using Melsatia.NVContextData;
using Melsatia.Globalization;
using Melsatia.Utilities;
using Melsatia.Update;

namespace Melsatia.NVContextData
{
		#region NVWebpack
	/// <summary>
	/// The two constructors fill different field groups. The first fills the update status fields,
	/// and the second fills the pack description and size fields; any field a constructor skips
	/// keeps its default of null, false or 0. ShareUrl is set by neither constructor and can only
	/// be filled through its property.
	/// </summary>
	public class NVWebpack
	{
		private string id;
		private string image;
		private string title;
		private string truncatedtitle;
		private string browseUIUrl;
		private bool updated;
		private int updateState;
		private string updateMessage;
		private string updatedOn;

		private string packDescription;
		private string packSize;
		private string packSizeUnit;

        private string shareUrl;

		public string Id
		{
			get{return id;}
			set{id=value;}
		}

		public string Image
		{
			get{return image;}
			set{image = value;}
		}
		
		public string Title
		{
			get{return title;}
			set{title = value;}
		}

		public string TruncatedTitle
		{
			get{return truncatedtitle;}
			set{truncatedtitle=value;}
		}
		
		public string BrowseUIUrl
		{
			get{return browseUIUrl;}
			set{browseUIUrl=value;}
		}
		
		public bool Updated
		{
			get{return updated;}
			set{updated = value;}
		}

		public int UpdateState
		{
			get{return updateState;}
			set{updateState = value;}
		}

		public string UpdateMessage
		{
			get{return updateMessage;}
			set{updateMessage = value;}
		}

		public string UpdatedOn
		{
			get{return updatedOn;}
			set{updatedOn = value;}
		}

		public string PackDescription
		{
			get{return packDescription;}
			set{packDescription=value;}
		}

		public string PackSize
		{
			get{return packSize;}
			set{packSize=value;}
		}

		public string PackSizeUnit
		{
			get{return packSizeUnit;}
			set{packSizeUnit=value;}
				  
		}

        public string ShareUrl
        {
            get { return shareUrl; }
            set { shareUrl = value; }
        }


		public NVWebpack(string id,
			string image,
			string title,
			string browseuiurl,
			bool updated,
			int updateState,
			string updateMessage,
			string updatedOn)
		{
			this.id = id;
			this.image = image;
			this.title = NVUtils.EscapeNVText(title);
			// The short title is cut from the raw title and escaped afterwards. This way the
			// length limit applies to unescaped text, and anything the escaper adds is never split
			// by the cut.
			this.truncatedtitle = NVUtils.EscapeNVText(Utils.TruncateLine(title, 40, 10));
			this.browseUIUrl = browseuiurl;
			this.updated = updated;
			this.updateState = updateState;
			this.updateMessage = updateMessage;
			this.updatedOn = updatedOn;
		}

		public NVWebpack(string id, string image,
			string title, string browseuiurl, 
			string updatedOn, string description,
			string packsize, string packsizeunit)
		{
			this.id = id;
			this.image = image;
			this.title = NVUtils.EscapeNVText(title);
			this.truncatedtitle = NVUtils.EscapeNVText(Utils.TruncateLine(title, 40, 10));
			this.browseUIUrl = browseuiurl;
			this.updatedOn = updatedOn;
			// The description is escaped like the title, but the size and unit strings are stored
			// exactly as given.
			this.packDescription = NVUtils.EscapeNVText(description);
			this.packSize = packsize;
			this.packSizeUnit = packsizeunit;
        }
	}
	#endregion

	#region NVWebsite
	/// <summary>
	/// The title is escaped and its shortened copy is capped with TruncateString at 45. The
	/// last-updated date is turned into display text once, here in the constructor.
	/// </summary>
	public class NVWebsite
	{
		private string id;
		private string title;
		private string truncatedtitle;
		private string url;
		private string lastupdated;
		private ArrayList tags;
		private bool updated;
		private int updateState;
		private string updateMessage;
		private string updatedOn;

		public string Id
		{
			get{return id;}
			set{id=value;}
		}
		public string Title
		{
			get{return title;}
			set{title=value;}
		}
		public string TruncatedTitle
		{
			get{return truncatedtitle;}
			set{truncatedtitle=value;}
		}
		public string Url
		{
			get{return url;}
			set{url=value;}
		}
		public string LastUpdated
		{
			get{return lastupdated;}
			set{lastupdated=value;}
		}

		public ArrayList Tags
		{
			get{return tags;}
			set{tags = value;}
		}

		public bool Updated
		{
			get{return updated;}
			set{updated = value;}
		}

		public int UpdateState
		{
			get{return updateState;}
			set{updateState = value;}
		}

		public string UpdateMessage
		{
			get{return updateMessage;}
			set{updateMessage = value;}
		}

		public string UpdatedOn
		{
			get{return updatedOn;}
			set{updatedOn = value;}
		}

		public NVWebsite(string id, 
			string title, 
			string url, 
			DateTime lastupdated, 
			ArrayList tags, 
			bool updated, 
			int updateState, 
			string updateMessage,
			string updatedOn)
		{
			this.id = id;
			this.title = NVUtils.EscapeNVText(title);
			this.truncatedtitle = NVUtils.EscapeNVText(Utils.TruncateString(title, 45));
			this.url = url;
			
			// The culture is read once and used for the long-date formatting below.
			System.Globalization.CultureInfo ci = Resource.Instance.CurrentCulture;
			// DateTime.MinValue means the site was never updated. In that case the localized
			// "NotYetUpdated" resource text is stored instead of a date.
			if (lastupdated == DateTime.MinValue)
			{
				this.lastupdated = Resource.Instance.GetResource().GetString("NotYetUpdated",Resource.Instance.CurrentCulture);
			}
			else
			{
				// The "D" pattern gives the culture's long date form, so the same date reads
				// differently for each current culture.
				this.lastupdated = lastupdated.ToString("D", ci);                    
			}
			
			// The caller's ArrayList is kept by reference, so later changes the caller makes to it
			// show through Tags.
			this.tags = tags;
			this.updated = updated;
			this.updateState = updateState;
			this.updateMessage = updateMessage;
			this.updatedOn = updatedOn;
		}
	}
	#endregion

	#region NVSearchResult

	/// <summary>
	/// Display data for one search hit, with a shortened title and URL, an escaped excerpt and a
	/// link that reopens the hit from the offline package store.
	/// </summary>
	public class NVSearchResult
	{
        private string title;
        private string truncatedtitle;
        private string originalUrl;
        private string truncatedUrl;
        private string excerpt;
        private string offlineUrl;

        public string Title
        {
            get
            {
                return title;
            }
            set
            {
                title = value;
            }
        }
        public string TruncatedTitle
        {
            get
            {
                return truncatedtitle;
            }
            set
            {
                truncatedtitle = value;
            }
        }

        public string OriginalUrl
        {
            get
            {
                return originalUrl;
            }
            set
            {
                originalUrl = value;
            }
        }

        public string TruncatedUrl
        {
            get
            {
                return truncatedUrl;
            }
            set
            {
                truncatedUrl = value;
            }
        }

        public string Excerpt
        {
            get
            {
                return excerpt;
            }
            set
            {
                excerpt = value;
            }
        }

        public string OfflineUrl
        {
            get
            {
                return offlineUrl;
            }
            set
            {
                offlineUrl = value;
            }
        }

        public NVSearchResult(string title, string url, string excerpt, string packagename, string chunkid, string query, string searcherId, int rank)
        {
            // Highlight markers are stripped before the 55-character cut, so they do not use up
            // the length. Escaping runs last, on the already shortened text.
            this.title = NVUtils.RemoveSearchTermHighlight(title);
            this.title = Utils.TruncateString(this.title, 55);
            this.title = NVUtils.EscapeNVText(this.title);
            this.originalUrl = url;
            // Only the display copy is shortened to 80 characters. originalUrl keeps the full
            // address for the offline link.
            this.truncatedUrl = Utils.TruncateString(url, 80);

            this.excerpt = NVUtils.EscapeNVText(excerpt);
            // The highlight step runs on text that has already been escaped, after every other
            // character has been escaped.
            this.excerpt = NVUtils.UnescapeSearchTermHighlight(this.excerpt);
            // For example, packagename "p1", chunkid "7" and rank 3 give MELSATIA_TOKEN +
            // "/page?name=p1&chunkid=7&txtSearch=<query>&rank=3&url=<url>". Only the query,
            // searcher id and URL are double-encoded; name and chunkid are appended verbatim.
            this.offlineUrl = Utils.MELSATIA_TOKEN + "/page?name=" + packagename + "&chunkid=" + chunkid + "&txtSearch=" +
                UrlUtility.DoubleEncode(query) +
                (((searcherId != null) && (searcherId.Trim() != string.Empty)) ? ("&searcherid=" + UrlUtility.DoubleEncode(searcherId)) : string.Empty) +
                "&rank=" + rank + 
				"&url=" + UrlUtility.DoubleEncode(this.originalUrl);
        }

        /// <summary>
        /// This variant carries flt and slt instead of a query and always appends searcherid. The
        /// flt and slt values go in unencoded.
        /// </summary>
        public NVSearchResult(string title, string url, string excerpt, string packagename, string chunkid, string flt, string slt, string searcherId, int rank)
        {
            this.title = NVUtils.RemoveSearchTermHighlight(title);
            this.title = Utils.TruncateString(this.title, 55);
            this.title = NVUtils.EscapeNVText(this.title);
            this.originalUrl = url;
            this.truncatedUrl = Utils.TruncateString(url, 80);

            this.excerpt = NVUtils.EscapeNVText(excerpt);
            this.excerpt = NVUtils.UnescapeSearchTermHighlight(this.excerpt);
            this.offlineUrl = Utils.MELSATIA_TOKEN + "/page?name=" + packagename + "&chunkid=" + chunkid + 
                "&flt=" + flt + "&slt=" + slt + "&searcherid=" + UrlUtility.DoubleEncode(searcherId) + "&rank=" + rank +
				"&url=" + UrlUtility.DoubleEncode(this.originalUrl);

        }
	}
	#endregion

	#region NVChannel

	/// <summary>
	/// Unlike the other records, the title is stored without escaping. Only a 15-character
	/// shortened copy is derived from it.
	/// </summary>
	public class NVChannel
	{
		private int id;
		private string title;
		private string truncatedTitle;
		private int refCount;
		private string url;

		public int Id
		{
			get{return id;}
			set{id = value;}
		}

		public string Title
		{
			get{return title;}
			set{title = value;}
		}

		public string TruncatedTitle
		{
			get{return truncatedTitle;}
			set{truncatedTitle=value;}
		}

		public int RefCount
		{
			get{return refCount;}
			set{refCount = value;}
		}
		
		public string Url
		{
			get{return url;}
			set{url = value;}
		}

		public NVChannel(int id, string  title, string  url, int refCount)
		{
			this.id = id;
			this.title = title;
			this.url = url;
			this.refCount = refCount;

			this.truncatedTitle = Utils.TruncateString(title, 15);
		}

	}
	#endregion

	#region NVPage

	/// <summary>
	/// A plain holder: every value is stored exactly as passed, with no escaping or truncation.
	/// </summary>
	public class NVPage
	{
		private string title;
		private string name;
		private string url;
		private bool enabled;
		private bool current;

		public string Title
		{
			get{return title;}
			set{title=value;}
		}
		public string Name
		{
			get{return name;}
			set{name=value;}
		}
		public string Url
		{
			get{return url;}
			set{url=value;}
		}
		public bool Enabled
		{
			get{return enabled;}
			set{enabled=value;}
		}
		public bool Current
		{
			get{return current;}
			set{current=value;}
		}
		public NVPage(string name, string title, string url, bool enabled, bool current)
		{
			this.name = name;
			this.title = title;
			this.url = url;
			this.enabled = enabled;
			this.current = current;
		}
	};
	#endregion

	#region NVTopic

	public class NVTopic
	{
		private string title;
		private string url;
		private bool current;
		public string Title
		{
			get{return title;}
			set{title=value;}
		}
		public string Url
		{
			get{return url;}
			set{url=value;}
		}
		public bool Current
		{
			get{return current;}
			set{current=value;}
		}
		public NVTopic(string title, string url, bool current)
		{
			// The title is escaped on the way in; the url and current flag are stored unchanged.
			this.title = NVUtils.EscapeNVText(title);
			this.url = url;
			this.current = current;
		}
	};
	#endregion
}
