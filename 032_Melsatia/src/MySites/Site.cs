/*
 * Models one subscribed site and its crawl settings on top of Subscription, with a Clone that
 * copies every setting through the protected copy constructor. DisplayUrl falls back to SiteURL,
 * and Id is derived lazily from DisplayUrl, so a site's URL should be set before Id is first read.
 * The comparison methods tell a caller whether an edited copy differs from this site in its
 * settings, in its update time alone, or only in that the new update time is -1.
 */
using System;
using System.Collections;

using Melsatia.Cache;
using Melsatia.Logging;
using Melsatia.Utilities;
using Melsatia.ErrorCodes;
using Melsatia.ExceptionHandling;
using Melsatia.Store;
using Melsatia.Subscriptions;

namespace Melsatia.MySites
{
	public class Site : Subscription
	{
		public Site()
		{
			// _categories belongs to the base class; both constructors reset it to "-1:" rather
			// than copying it from the source.
			_categories = "-1:";
		}
		
		protected Site(Site s) : base(s)
		{
			_sitelinklevel = s._sitelinklevel;
			_sitepagelimit = s._sitepagelimit;
			_sitesizelimit = s._sitesizelimit;
			_fileSize = s._fileSize;
			_sitefiltertype = s._sitefiltertype;
			_siteurl = (s._siteurl != null) ? String.Copy(s._siteurl) : null;
			_sitefiletype = (s._sitefiletype != null) ? String.Copy(s._sitefiletype) : null;
			_source = (s._source != null) ? String.Copy(s._source) : null;
			_tags = (s._tags!= null) ? String.Copy(s._tags) : null;
			// Reads the DisplayUrl property, not the field, so when the source has no display URL
			// the clone stores the source's SiteURL as its own display URL.
			_displayUrl = (s.DisplayUrl!= null) ? String.Copy(s.DisplayUrl) : null;
			_cachedUrl = (s._cachedUrl!= null) ? String.Copy(s._cachedUrl) : null;
			_lastEditTime = s._lastEditTime;
			_categories = "-1:";
		}

		#region member
		string _siteurl;
		int _sitelinklevel;
		FILTER_TYPE _sitefiltertype;
		string _cachedUrl;
		string _displayUrl;
		string _sitefiletype = "0";
		int _sitepagelimit = -1;
		long _sitesizelimit = (long)(500 * Utils.MB);
		string _tags;
		string _source = "USER";
		DateTime _lastEditTime = DateTime.MinValue;
		int _fileSize = -1;
		#endregion
		
		#region Properties
		public string SiteURL
		{
			get
			{
				return _siteurl;
			}
			
			set
			{
				_siteurl = value;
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
				_sitelinklevel = value;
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
				_sitefiltertype = value;
			}
		}
		
		public override string Id
		{
			get
			{
				// The id is generated once from DisplayUrl and then cached in _id; a later change
				// to SiteURL or DisplayUrl does not change an id already generated.
				if(_id == null || _id.Trim() == String.Empty)
				{
					_id = Utils.GenerateSiteId(DisplayUrl);
				}
				return _id;
			}
		}
		
		public override long Size
		{
			get
			{
				return _size;
			}
			
			set
			{
				_size = value;
			}
		}
		
		public string FileTypes
		{
			get
			{
				return _sitefiletype;
			}
			
			set
			{
				_sitefiletype = value;
			}
		}
		
		public int SitePageLimit
		{
			get
			{
				return _sitepagelimit;
			}
			
			set
			{
				_sitepagelimit = value;
			}
		}
		
		public long SiteSizeLimit
		{
			get
			{
				return _sitesizelimit;
			}
			
			set
			{
				_sitesizelimit = value;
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
				_source = value;
			}
		}
		
		public string CachedUrl
		{
			get
			{
				return _cachedUrl;
			}
			
			set
			{
				_cachedUrl = value;
			}
		}
		
		public string DisplayUrl
		{
			get
			{
				// A blank or whitespace-only display URL counts as unset and yields SiteURL, which
				// may itself be null.
				if(_displayUrl == null || _displayUrl.Trim() == String.Empty)
				{
					return _siteurl;
				}
				
				return _displayUrl;
			}
			
			set
			{
				_displayUrl = value;
			}
		}
		
		public DateTime LastEditTime
		{
			get
			{
				return _lastEditTime;
			}
			
			set
			{
				_lastEditTime = value;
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
				_fileSize = value;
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
				_tags = value;
			}
		}
		#endregion
		
		/// <summary>
		/// Splits the comma-separated Tags string, trims each piece and drops empty ones; for
		/// example "news, ,sport" gives ["news", "sport"], and a null or blank string gives an
		/// empty array.
		/// </summary>
		public string[] GetTags()
		{
			if(_tags == null || _tags.Trim() == string.Empty)
			{
				return new string[0];
			}
			
			ArrayList tags = new ArrayList();
			
			foreach(string tmp in _tags.Split(','))
			{
				if(tmp != null)
				{
					string tmp2 = tmp.Trim();
					if(tmp2 != string.Empty)
					{
						tags.Add(tmp2);
					}
				}
			}
			
			return (string[])tags.ToArray(typeof(string));
		}
		
		public override object Clone()
		{
			return new Site(this);
		}
		
		/// <summary>
		/// Compares file size, file types, image copy flag, filter type, link level, page limit and
		/// size limit; URL, tags, source and update time are not compared, and a null argument
		/// yields false.
		/// </summary>
		public bool CheckEqualityOfSettingsOtherThanUpdateTime(Site newSite)
		{
			if(newSite != null)
			{
				if(newSite.FileSize.Equals(FileSize))
				{
					if(newSite.FileTypes.Equals(FileTypes))
					{	
						if(newSite.ImageCopyFlag.Equals(ImageCopyFlag))
						{
							if(newSite.SiteFilterType.Equals(SiteFilterType))
							{
								if(newSite.SiteLinkLevel.Equals(SiteLinkLevel))
								{
									if(newSite.SitePageLimit.Equals(SitePageLimit))
									{
										if(newSite.SiteSizeLimit.Equals(SiteSizeLimit))
										{return true;}
									}
								}
							}
					    }
				    }
			    }									
			}
			return false;
		}
		public bool CheckEqualityOfSettings(Site newSite)
		{
			if(newSite != null)
			{
		    	if(CheckEqualityOfSettingsOtherThanUpdateTime(newSite))
				{
					if(newSite.UpdateTime.Equals(UpdateTime))
					{
						return true;
					}
				}
			}
			return false;
		}
		
		public bool OnlySettingChangeAutoToManual(Site newSite)
		{
			if(newSite != null)
			{
		    	if(CheckEqualityOfSettingsOtherThanUpdateTime(newSite))
				{
					// True only when every other setting matches, the new site's UpdateTime is -1
					// and this site's is not; going from -1 to -1 returns false.
					if(newSite.UpdateTime == -1 && UpdateTime != -1)
					{
						return true;
					}
				}
			}
			return false;
		}
	}
}
