/*
 * Fills an NVelocity context for the all-websites page. AllWebSitesContext wraps the context of
 * another INVContextState and runs that state's LoadContextState first, so whatever that state
 * puts stays visible through the inner context. The constructor parses paging, the tag filter and
 * the sort order from request strings. LoadContextState then fetches one page of sites, builds
 * page links and filter text, and puts localized strings, collections and flags under the keys the
 * template reads, so it must run before rendering.
 */
using System;
using System.Collections;
using log4net;
using NVelocity;
using NVelocity.Context;
using NVelocity.App;
using Melsatia.Settings;
using Melsatia.Utilities;
using SylaRio;
using Melsatia.WebServer;
using Melsatia.PackageStore;
using Melsatia.XMLStore;
using Melsatia.NVContextData;
using Melsatia.Subscriptions;
using Melsatia.Globalization;

namespace Melsatia.NVTemplate
{
	public class NVContextStateImpl : INVContextState
	{
		protected IContext nvContext;

		public IContext Context {
			get { return nvContext; }
		}

		public NVContextStateImpl()
		{
			nvContext = new VelocityContext();
		}

		public NVContextStateImpl(IContext ctx)
		{
			// Wraps ctx as the inner context of a new VelocityContext, so keys put here leave ctx
			// unchanged while lookups of keys not set here fall back to it.
			nvContext = new VelocityContext(ctx);
		}

		public virtual bool LoadContextState()
		{
			// The base has nothing to load, so calling this on a subclass that does not override
			// it throws.
			throw new System.Exception("LoadContextState NotImplemented");
		}
	}

	//To be used in : all websites
	class AllWebSitesContext : NVContextStateImpl
	{
		private INVContextState baseContextState;
		private Resource rm = Resource.Instance.GetResource();

		NVContentHelper content;
		int siteStartIndex;
		int noOfSitesToDisplay;
		string filterByTag;
		SubscriptionCompareField sortSitesBy;

		public AllWebSitesContext(INVContextState ctxStateImpl, string siteStartIndex, string noOfSitesToDisplay, string filterByTag, string sortSitesBy)
			: base(ctxStateImpl.Context)
		{
			baseContextState = ctxStateImpl;
			content = new NVContentHelper();

			// Request values arrive as 1-based strings; UIHelper turns them into a 0-based start
			// index, a positive page size and a sort field, using the defaults given here when a
			// value is missing or malformed.
			this.siteStartIndex = UIHelper.GetStartIndex(siteStartIndex, 0);
			this.noOfSitesToDisplay = UIHelper.GetNumber(noOfSitesToDisplay, Utils.NO_OF_SITES_TO_DISPLAY_ALLWEBSITES);
			// The tag arrives URL-encoded; null becomes the empty string, which the rest of the
			// class treats as no filter.
			this.filterByTag = (filterByTag != null) ? UrlUtility.Decode(filterByTag) : string.Empty;
			this.sortSitesBy = UIHelper.GetFieldToSortBy(sortSitesBy, SubscriptionCompareField.LastUpdatedTime);
		}

		public override bool LoadContextState()
		{
			if (baseContextState != null)
			{
				baseContextState.LoadContextState();
			}

			ArrayList tagCollection = null;
			ArrayList siteCollection = content.GetWebsiteCollection(filterByTag, sortSitesBy, siteStartIndex, noOfSitesToDisplay);

			int startSiteNo = 1;
			// totalSites counts every MySites subscription regardless of the tag; the filtered
			// count used for paging and the title comes from GetAllSiteTags.
			int totalSites = content.GetTotalSubs(Subscription.SubscriptionType.MySites);

			//Site collection
			if (siteCollection.Count > 0)
			{
				int totalSitesWithfilter;
				tagCollection = content.GetAllSiteTags(filterByTag,out totalSitesWithfilter);

				int totalPageNo = 0;
				// {0} stays in the path for the start index of each page link, and the encoded tag
				// is appended so the links keep the filter.
				string pagePath = Utils.MELSATIA_TOKEN + "/" +"allwebsites?ssi={0}";
				if (filterByTag != string.Empty)
				{
					pagePath += "&tag=" + UrlUtility.Encode(filterByTag);
				}
				ArrayList pageCollection = content.GetPageCollection(siteStartIndex, noOfSitesToDisplay, totalSitesWithfilter, 3, pagePath, ref totalPageNo);

				// totalPageNo is set by GetPageCollection through ref, and numbering is 1-based:
				// with totalPageNo 2 and 10 per page, startSiteNo is 21, and 7 returned sites give
				// an endSiteNo of 27.
				startSiteNo = totalPageNo * noOfSitesToDisplay + 1;
				int endSiteNo = startSiteNo + siteCollection.Count - 1;

				//Form filter tag text
				string sAllTag = rm.GetString("AllTag", Resource.Instance.CurrentCulture);
				string sTotalWithFilter = "(" + totalSites + ")";
				string pgRequestUrl = Utils.MELSATIA_TOKEN + "/" + "allwebsites";
				string filterTextTemp = string.Empty;

				if (filterByTag != string.Empty)
				{
					filterTextTemp = "<li><a href=" + pgRequestUrl + " title=" + sAllTag + ">" + sAllTag + "</a> " + sTotalWithFilter + "</li>";
				}
				else
				{
					// With no filter the field takes the All tag text for the heading and
					// FilterByTag; this changes the field itself, not only this call's output.
					filterByTag = sAllTag;//For headign of the page
					filterTextTemp = "<li id=\"active\">" + sAllTag + " " + sTotalWithFilter + "</li>";
				}
				nvContext.Put("AllTagText", filterTextTemp);
				string filterTagTruncated = Utils.TruncateString(filterByTag, 50);
				// SitePageCollectionTitle is a format string filled with the first and last site
				// numbers, the filtered total and the tag cut to 50 characters.
				string sAllWebfilter = string.Format(rm.GetString("SitePageCollectionTitle", Resource.Instance.CurrentCulture), startSiteNo, endSiteNo, totalSitesWithfilter, filterTagTruncated);

				nvContext.Put("PageCollection", pageCollection);
				nvContext.Put("NVPageCollectionTitle", sAllWebfilter);
			}

			//Tags collection
			if (siteCollection.Count == 0 && totalSites == 0)
			{
				// When there are no sites at all, the tag list holds a single NVTag carrying the
				// NoTags text rather than being null.
				tagCollection = new ArrayList();
				tagCollection.Add(new NVTag(rm.GetString("NoTags", Resource.Instance.CurrentCulture), string.Empty, 0));
			}
			else
			{
				string sInvalid = rm.GetString("InvalidRequestHeading", Resource.Instance.CurrentCulture);
				string sInvalidDescription = rm.GetString("InvalidRequest", Resource.Instance.CurrentCulture);
				nvContext.Put("NVErrorTitle", sInvalid);
				nvContext.Put("NVErrorDescription", sInvalidDescription);
			}

			if (filterByTag == string.Empty)
			{
				filterByTag = rm.GetString("AllTag", Resource.Instance.CurrentCulture);
			}
			nvContext.Put("NVNoSitesMessage1", rm.GetString("NVNoSitesMessage1", Resource.Instance.CurrentCulture));
			nvContext.Put("NVNoSitesMessage2", rm.GetString("NVNoSitesMessage2", Resource.Instance.CurrentCulture));
			nvContext.Put("NVNoSitesMessage3", rm.GetString("NVNoSitesMessage3", Resource.Instance.CurrentCulture));
			if (MelsatiaLocation.Instance.LocationForMelsatia == Location.FIXED)
			{
				nvContext.Put("RunningLocation", "desktop");
			}
			else
			{
				nvContext.Put("RunningLocation", "removable");
			}
			nvContext.Put("NVNoSitesMessage4", rm.GetString("NVNoSitesMessage4", Resource.Instance.CurrentCulture));
			nvContext.Put("NVNoSitesMessage5", rm.GetString("NVNoSitesMessage5", Resource.Instance.CurrentCulture));
			nvContext.Put("NVNoSitesMessage6", rm.GetString("NVNoSitesMessage6", Resource.Instance.CurrentCulture));
			nvContext.Put("NVNoSitesMessage7", rm.GetString("NVNoSitesMessage7", Resource.Instance.CurrentCulture));
			nvContext.Put("NVNoSitesMessage8", rm.GetString("NVNoSitesMessage8", Resource.Instance.CurrentCulture));
			// Put as a 0-based offset: 0 when no sites were returned, otherwise startSiteNo less
			// one.
			nvContext.Put("NVSiteStartNo", startSiteNo - 1);
			nvContext.Put("NVLearnAbtWbsMessage1", rm.GetString("NVLearnAbtWbsMessage1", Resource.Instance.CurrentCulture));
			nvContext.Put("NVLearnAbtWbsMessage2", rm.GetString("NVLearnAbtWbsMessage2", Resource.Instance.CurrentCulture));

			nvContext.Put("WebsiteCollection", siteCollection);
			nvContext.Put("TagsCollection", tagCollection);
			nvContext.Put("NVTotalSites", totalSites);
			nvContext.Put("FilterByTag", filterByTag);

			nvContext.Put("CurrentHeaderMenu", rm.GetString("NVMenu_Home", Resource.Instance.CurrentCulture));
			nvContext.Put("NVSearcherId", "-1");

			//Bread crumb
			string breadCrumb = content.GetBreadCrumb("-1");
			nvContext.Put("BreadCrumb", breadCrumb);
			nvContext.Put("ShowBreadCrumb", true);
			nvContext.Put("NVCreateSiteWidget", rm.GetString("CreateSiteWidget", Resource.Instance.CurrentCulture));
			nvContext.Put("NVCreateSiteWidgetHeading", rm.GetString("CreateSiteWidgetHeading", Resource.Instance.CurrentCulture));
			return true;
		}
	}
}
