/*
 * Fills the NVelocity context for the search home page with paged, filtered and sorted webpack and
 * website lists, their totals, localized messages and one-time popup flags. The constructor turns
 * raw string parameters into typed fields and reads the popup flags from the stored app settings,
 * clearing them as it goes. LoadContextState first lets the wrapped context state load its own
 * values, then puts this page's keys into nvContext, inherited from NVContextStateImpl, which was
 * built from the wrapped state's Context. Construct, then call LoadContextState before the
 * template is merged.
 */
using Melsatia.Utilities;
using Melsatia.Globalization;
using Melsatia.WebServer;

namespace Melsatia.NVTemplate
{
    /// <summary>
    /// This class is the INVContextState object used with the search home page to create the actual 
    /// HTML page using NVelocity.
    /// </summary>
	internal class SearchHomeContext : NVContextStateImpl
	{
        private INVContextState baseContextState;
        private NVContentHelper content;
        private int webpackStartIndex;
        private int numWebpacks;
        private int packColumns;
        private int filterByChannel;
        private Melsatia.Subscriptions.SubscriptionCompareField sortPacksBy;
        private int websiteStartIndex;
        private int numWebsites;
        private string filterByTag;
        private Melsatia.Subscriptions.SubscriptionCompareField sortSitesBy;
        private bool showNewFeatures;
        private bool showWelcomePopup;
        //For Internationalisation
        private  Resource rm = Resource.Instance.GetResource();
        /// <summary>
        /// ctxStateImpl must not be null, because its Context is read for the base constructor
        /// before any field is set.
        /// </summary>
        public SearchHomeContext (INVContextState ctxStateImpl, string packStartIndex, string noOfPacksToDisplay, string noOfPackColumns, 
            string filterByChannel, string sortPacksBy, string siteStartIndex, string noOfSitesToDisplay, string filterByTag, string sortSitesBy) : base (ctxStateImpl.Context)
        {
		    baseContextState = ctxStateImpl;
            content = new NVContentHelper (); 
            // Each raw string goes through UIHelper with a fallback: 0 for start indexes and the
            // channel filter, the Utils search-home constants for counts and columns.
            webpackStartIndex = UIHelper.GetStartIndex (packStartIndex, 0);
            numWebpacks = UIHelper.GetNumber (noOfPacksToDisplay, Utils.NO_OF_PACKS_TO_DISPLAY_SEARCHHOME);
            packColumns = UIHelper.GetNumber(noOfPackColumns, Utils.NO_OF_PACK_COLUMNS_TO_DISPLAY_SEARCHHOME); 
            this.filterByChannel = UIHelper.GetNumber (filterByChannel, 0); 
            // Both sort fields fall back to LastUpdatedTime.
            this.sortPacksBy = UIHelper.GetFieldToSortBy (sortPacksBy, Melsatia.Subscriptions.SubscriptionCompareField.LastUpdatedTime);    
            websiteStartIndex = UIHelper.GetStartIndex (siteStartIndex, 0); 
            numWebsites = UIHelper.GetNumber (noOfSitesToDisplay, Utils.NO_OF_SITES_TO_DISPLAY_SEARCHHOME); 
            // A null tag becomes an empty string; otherwise the tag is URL-decoded, since it
            // arrives encoded from the request.
            this.filterByTag = (filterByTag != null) ? UrlUtility.Decode(filterByTag) : string.Empty; 
            this.sortSitesBy = UIHelper.GetFieldToSortBy (sortSitesBy, Melsatia.Subscriptions.SubscriptionCompareField.LastUpdatedTime);
            // Each popup flag is copied into a field before it is cleared and saved, so only the
            // first page built after the flag is set sees true, and later constructions read
            // false.
            Melsatia.Settings.MelsatiaAppSettingArgs melsatiaSetting = Melsatia.XMLStore.MetaDataStore.Instance.GetMelsatiaAppSettings();
            this.showNewFeatures = melsatiaSetting.ShowNewFeaturePopup;
            if (melsatiaSetting.ShowNewFeaturePopup)
            {
                melsatiaSetting.ShowNewFeaturePopup = false;
                Melsatia.XMLStore.MetaDataStore.Instance.SetMelsatiaAppSettings(melsatiaSetting);
            }
            // The same settings object is reused, so if both flags were set the second save stores
            // both as false.
            this.showWelcomePopup = melsatiaSetting.ShowWelcomePopup;
            if (melsatiaSetting.ShowWelcomePopup)
            {
                melsatiaSetting.ShowWelcomePopup = false;
                Melsatia.XMLStore.MetaDataStore.Instance.SetMelsatiaAppSettings(melsatiaSetting);
            }
		}
		
		/// <summary>
		/// Implementing IContextState. This is used to populate the variables that are
		/// used in the NVelocity template
		/// </summary>
		public override bool LoadContextState()
		{
            // The base state loads first, so a key it puts is replaced by a same-named key put
            // below.
            if (baseContextState != null)
            {
                baseContextState.LoadContextState();
            }
            // The home page hides the breadcrumb.
            nvContext.Put("ShowBreadCrumb", false );
            nvContext.Put("NVMelsatiaUpgraded", this.showNewFeatures);
            nvContext.Put("NVMelsatiaFirstLaunch", this.showWelcomePopup);

            // The lists use the filter, sort, start index and count parsed in the constructor; for
            // example, a start index of 0 with the default count gives the first page.
            System.Collections.ArrayList webpackCollection = content.GetWebpackCollection(filterByChannel, sortPacksBy, webpackStartIndex, numWebpacks);
            System.Collections.ArrayList websiteCollection = content.GetWebsiteCollection(filterByTag, sortSitesBy, websiteStartIndex, numWebsites);
            nvContext.Put("WebpackCollection", webpackCollection);
            nvContext.Put("WebsiteCollection", websiteCollection);
            nvContext.Put("PackColumns", packColumns); 
            // The totals take only a subscription type, with no filter or paging, so they count
            // every subscription of that type.
            int totalPacks = content.GetTotalSubs (Melsatia.Subscriptions.Subscription.SubscriptionType.Subscription);
            nvContext.Put("TotalNumPacks", totalPacks);
            int totalSites = content.GetTotalSubs (Melsatia.Subscriptions.Subscription.SubscriptionType.MySites); 
            nvContext.Put("TotalNumSites", totalSites);
            // The resource key and the context key differ here: NoPacksMessage1 is stored as
            // NVNoPacksMessage1. All strings use the current culture.
            nvContext.Put("NVNoPacksMessage1", this.rm.GetString("NoPacksMessage1", Resource.Instance.CurrentCulture));
            nvContext.Put("NVNoSitesMessage1", this.rm.GetString("NVNoSitesMessage1", Resource.Instance.CurrentCulture));
            nvContext.Put("NVNoSitesMessage2", this.rm.GetString("NVNoSitesMessage2", Resource.Instance.CurrentCulture));
            nvContext.Put("NVNoSitesMessage3", this.rm.GetString("NVNoSitesMessage3", Resource.Instance.CurrentCulture));
            // Only the FIXED location gives "desktop"; every other location gives "removable".
            if (MelsatiaLocation.Instance.LocationForMelsatia == Location.FIXED)
            {
                nvContext.Put("RunningLocation", "desktop");
            }
            else
            {
                nvContext.Put("RunningLocation", "removable");
            }
            nvContext.Put("NVNoSitesMessage4", this.rm.GetString("NVNoSitesMessage4", Resource.Instance.CurrentCulture));
            nvContext.Put("NVNoSitesMessage5", this.rm.GetString("NVNoSitesMessage5", Resource.Instance.CurrentCulture));
            nvContext.Put("NVNoSitesMessage6", this.rm.GetString("NVNoSitesMessage6", Resource.Instance.CurrentCulture));
            nvContext.Put("NVNoSitesMessage7", this.rm.GetString("NVNoSitesMessage7", Resource.Instance.CurrentCulture));
            nvContext.Put("NVNoSitesMessage8", this.rm.GetString("NVNoSitesMessage8", Resource.Instance.CurrentCulture));
            // The header menu label comes from the NVMenu_Home resource.
            nvContext.Put("CurrentHeaderMenu", this.rm.GetString("NVMenu_Home", Resource.Instance.CurrentCulture));

            // The CloseWindow resource is exposed as NVClose.
            nvContext.Put("NVClose", this.rm.GetString("CloseWindow", Resource.Instance.CurrentCulture));
            nvContext.Put("NVLearnAbtWpkMessage1", this.rm.GetString("NVLearnAbtWpkMessage1", Resource.Instance.CurrentCulture));
            nvContext.Put("NVLearnAbtWpkMessage2", this.rm.GetString("NVLearnAbtWpkMessage2", Resource.Instance.CurrentCulture));
            nvContext.Put("NVLearnAbtWbsMessage1", this.rm.GetString("NVLearnAbtWbsMessage1", Resource.Instance.CurrentCulture));
            nvContext.Put("NVLearnAbtWbsMessage2", this.rm.GetString("NVLearnAbtWbsMessage2", Resource.Instance.CurrentCulture));
            nvContext.Put("NVClickAddWbs", this.rm.GetString("NVClickAddWbs", Resource.Instance.CurrentCulture));
            nvContext.Put("NVClickAddWpk", this.rm.GetString("NVClickAddWpk", Resource.Instance.CurrentCulture));
          
            // NVGuid holds the stored user's Name, and NVPort holds the configured port as a
            // string.
            nvContext.Put("NVGuid", Melsatia.XMLStore.MetaDataStore.Instance.GetTheUser().Name);
            nvContext.Put("NVPort", Melsatia.Settings.MelsatiaSettings.Instance.Port.ToString());

            // This is the decoded tag, or an empty string when no tag was given.
            nvContext.Put("FilterByTag", filterByTag);
            // The result is always true.
            return true;
		}
	}
}
