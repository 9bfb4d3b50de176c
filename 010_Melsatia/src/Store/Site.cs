/*
 * A Subscription that describes a user-added site: its URL, link depth, filter type, tags and
 * download limits, with defaults set where the fields are declared. Its Id is generated from the
 * URL on first read when unset. Clone goes through a copy constructor that resets the categories.
 */
using System;
using Melsatia.Utilities;

namespace Melsatia.Store
{
	/// <summary>
	/// An object that is the model for site information retrieved from the file
	/// </summary>
    public class Site: Subscription
	{
		private string _siteurl;
		private int _sitelinklevel;
		private FILTER_TYPE _sitefiltertype;
		private string _tags;
		/// <summary>
		/// Default of 500 times Utils.MB; the cast to long makes the product computed as a long.
		/// </summary>
		private long _siteSizeLimit = 500 * (long)Utils.MB;
		private int _sitePageLimit = -1;
		private string _source = "USER";
		private int _updateTime = -1;
		private string _fileTypes = "0";
		private int _fileSize = -1;

		public Site()
		{
			// "-1:" parses to CategoryIds [-1] and CategoryNames [""], because the text after the
			// colon is empty.
			_categories = "-1:";     // site categories have always to start with "Unknown" , "-1:"
		}

		protected Site(Site s) : base(s)
		{
			_siteurl = (s._siteurl!=null) ? string.Copy(s._siteurl): null;
			_sitelinklevel = s._sitelinklevel;
			_sitefiltertype = s._sitefiltertype;
			_tags = (s._tags!=null) ? string.Copy(s._tags) : null ;
			_siteSizeLimit = s._siteSizeLimit;
			_sitePageLimit = s._sitePageLimit;
			_source = (s._source!=null) ? string.Copy(s._source): null;
			_updateTime = s._updateTime;
			_fileTypes = (s._fileTypes!=null) ? string.Copy(s._fileTypes) :null;
			_fileSize = s._fileSize;
			// Overwrites the categories that the base copy constructor copied, so a clone always
			// starts from "-1:" whatever the original held.
			_categories = "-1:";     // site categories have always to start with "Unknown" , "-1:"
		}

		public override object Clone()
		{
			Site newSite = new Site(this);
			return newSite;
		}

		public string SiteURL
		{
			get
			{
				return _siteurl;
			}
			set
			{
				this._siteurl = value;
			}
		}
		public int SiteLinkLevel
		{
			get
			{
				return _sitelinklevel;
			}
			set
			{
				this._sitelinklevel = value;
			}
		}
		public FILTER_TYPE SiteFilterType
		{
			get
			{
				return _sitefiltertype;
			}
			set
			{
				this._sitefiltertype = value;
			}
		}

		public override string Id
		{
			get
			{
				// The generated id is stored in _id, so later reads return it even if SiteURL
				// changes afterwards. Setting Id uses the inherited setter, and a blank value is
				// regenerated on the next read.
				if(_id == null || _id.Trim() == string.Empty)
				{
					_id = Utils.GenerateSiteId(_siteurl);
				}
			
				return _id;
			}
		
		}
	
		public string Tags
		{
			get
			{
				return _tags;
			}
			set
			{
				this._tags = value;
			}
		}

		public long SiteSizeLimit
		{
			get
			{
				return _siteSizeLimit;
			}
			set
			{
				_siteSizeLimit = value;
			}
		}

		public int SitePageLimit
		{
			get
			{
				return _sitePageLimit;
			}
			set
			{
				this._sitePageLimit = value;
			}
		}

		public string Source
		{
			get
			{
				return _source;
			}
			set
			{
				this._source = value;
			}
		}

		public string FileTypes
		{
			get
			{
				return _fileTypes;
			}
			set
			{
				this._fileTypes = value;
			}
		}

		public int FileSize
		{
			get
			{
				return _fileSize;
			}
			set
			{
				this._fileSize = value;
			}
		}
		public int UpdateTime
		{
			get
			{
				return _updateTime;
			}
			set
			{
				this._updateTime = value;
			}
		}
	}

}
