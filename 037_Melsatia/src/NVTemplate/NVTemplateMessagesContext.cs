//============================================================================
//
// %Description:
//    This object is designed to provide a singular place where context
//    specific strings and messages are cached using Resource data file and
//    provided to the webserver NVelocity engine.
//
//============================================================================
//

using System;

using Melsatia.BaseServices;
using Melsatia.Logging;
using Melsatia.Globalization;
using Melsatia.LanguageSetting;
using Melsatia.Utilities;

using log4net;


namespace Melsatia.NVTemplate
{
    /// <summary>
    /// Singleton template context that fills the inherited nvContext with localized captions and
    /// link targets, all keyed by name for NVelocity templates to read.
    /// </summary>
    internal class NVTemplateMessagesContext : NVContextStateImpl
    {
        /// <summary>
        /// Used only to log a failed load; a failure is logged and never thrown to the caller.
        /// </summary>
        static private readonly ILog LOG = LogManager.GetLogger(typeof(NVTemplateMessagesContext));

        #region Static Initalizers
        /// <summary>
        /// Created lazily by Instance and kept for the life of the process, so the captions are
        /// loaded for one culture only unless LoadContextState succeeds again on a fresh instance.
        /// </summary>
        static private NVTemplateMessagesContext _self = null;
        static private object _syncRoot = new Object();

        /// <summary>
        /// Every read takes the lock, not just the first one. Because the constructor runs
        /// LoadContextState, the first caller blocks until all keys are put, and concurrent first
        /// callers wait and then get that same object.
        /// </summary>
        static public NVTemplateMessagesContext Instance
        {
            get
            {
                // _syncRoot guards only creation; loading itself is serialized separately by
                // lock(this) inside LoadContextState.
                lock (_syncRoot)
                {
                    if (_self == null)
                    {
                        _self = new NVTemplateMessagesContext();
                    }
                }
                return _self;
            }
        }

        #endregion

        /// <summary>
        /// C# runs field initializers before the base constructor and the constructor body, so rm
        /// is already set when the constructor calls LoadContextState. The culture is not fixed
        /// here: Resource.Instance.CurrentCulture is read again on every GetString call below.
        /// </summary>
        private Resource rm = Resource.Instance.GetResource();
        /// <summary>
        /// Becomes true only after the last Put has run. Any exception before that leaves it false,
        /// so a later LoadContextState call starts again from the first key.
        /// </summary>
        private bool contextLoaded = false;
        /// <summary>
        /// Default Constructor
        /// </summary>
        protected NVTemplateMessagesContext() : base()
        {
            // Loading during construction means Instance returns a populated context when it
            // succeeds; if it fails the object is still returned and the false result is lost
            // here.
            LoadContextState();
        }

        /// <summary>
        /// Returns true at once when already loaded; otherwise looks up each caption and puts it,
        /// together with fixed link targets, and returns whether the whole sequence finished.
        /// Exceptions are caught and logged, and the method then returns false.
        /// </summary>
        public override bool  LoadContextState()
        {
            // Serializes loads on this instance so two callers cannot run the Put sequence at the
            // same time or both see contextLoaded false.
            lock (this)
            {
                // Makes repeat calls cheap and avoids putting every key again once a load has
                // succeeded.
                if (contextLoaded)
                {
                    return true;
                }
                try
                {
                    // Read once so all four online links below carry the same lowercase code, for
                    // example a code of "EN" becomes "en". If the property returns null, ToLower
                    // throws NullReferenceException, which the catch below logs, and the method
                    // returns false.
                    string countryCode = LanguageOptions.CurrentLanguageCountrtyCode.ToLower();
                    // define all constant  word variable
                    nvContext.Put("NVMelsatiaUrl", @"http://www.offline-search.example/r/1.3/?website_language=" + countryCode);
                    // Pattern for most captions: the resource key and the context key are the same
                    // string, so renaming one means renaming the other and every template that
                    // uses it.
                    string NVAddWebpack = rm.GetString("NVAddWebpack", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVAddWebpack", NVAddWebpack);

                    string NVAddWebpacks = rm.GetString("NVAddWebpacks", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVAddWebpacks", NVAddWebpacks);

                    string NVAddWebsites = rm.GetString("NVAddWebsites", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVAddWebsites", NVAddWebsites); 

                    string NVAllWebpacks = rm.GetString("NVAllWebpacks", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVAllWebpacks", NVAllWebpacks);
                    // Local page links all start with Utils.MELSATIA_TOKEN. Changing a path here
                    // changes it for every template using that Url key.
                    nvContext.Put("NVSearchAllWebpacksUrl", @Utils.MELSATIA_TOKEN + @"/allwebpacks");

                    string NVAllWebsites = rm.GetString("NVAllWebsites", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVAllWebsites", NVAllWebsites);
                    // Same token-prefixed form as the all-webpacks link; only the path segment
                    // differs.
                    nvContext.Put("NVSearchAllWebsitesUrl", @Utils.MELSATIA_TOKEN + @"/allwebsites");

                    string NVWebpacks = rm.GetString("NVWebpacks", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVWebpacks", NVWebpacks);

                    string NVWebsites = rm.GetString("NVWebsites", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVWebsites", NVWebsites);

                    string NVBrowseThisPack = rm.GetString("NVBrowseThisPack", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVBrowseThisPack", NVBrowseThisPack);

                    string NVBrowseThisSite = rm.GetString("NVBrowseThisSite", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVBrowseThisSite", NVBrowseThisSite);

                    string NVBrowseThisTopic = rm.GetString("NVBrowseThisTopic", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVBrowseThisTopic", NVBrowseThisTopic);

                    string NVFooter_Copyright = rm.GetString("NVFooter_Copyright", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVFooter_Copyright", NVFooter_Copyright);

                    string NVMenu_ContentLocation = rm.GetString("NVMenu_ContentLocation", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVMenu_ContentLocation", NVMenu_ContentLocation);
                    // Preferences sections are reached with a "#PrefIndex_N" fragment: General 1,
                    // ProxyServerSettings 2, ContentLocation 3, ImportBookmarks 4,
                    // LanguageSettings 5, P2PSettings 6. Here N is 3, so the value is
                    // MELSATIA_TOKEN followed by "/preferences#PrefIndex_3".
                    nvContext.Put("NVMenu_ContentLocationUrl", @Utils.MELSATIA_TOKEN + @"/preferences#PrefIndex_3");

                    string NVMenu_FAQs = rm.GetString("NVMenu_FAQs", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVMenu_FAQs", NVMenu_FAQs);
                    // Help sections use a different fragment form, "#HelpIndex=N" with an equals
                    // sign rather than an underscore: MobileHelp 4, FAQs 6, Support 8. Keep that
                    // form when adding a help link.
                    nvContext.Put("NVMenu_FAQsUrl", @Utils.MELSATIA_TOKEN + @"/help#HelpIndex=6");

                    string NVMenu_Feedback = rm.GetString("NVMenu_Feedback", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVMenu_Feedback", NVMenu_Feedback);
                    // External links go to the online site with the language code and do not use
                    // MELSATIA_TOKEN.
                    nvContext.Put("NVMenu_FeedbackUrl", @"http://www.offline-search.example/r/1.3/feedback?website_language=" + countryCode);

                    string NVMenu_General = rm.GetString("NVMenu_General", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVMenu_General", NVMenu_General);
                    nvContext.Put("NVMenu_GeneralUrl", @Utils.MELSATIA_TOKEN + @"/preferences#PrefIndex_1");

                    string NVMenu_Help = rm.GetString("NVMenu_Help", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVMenu_Help", NVMenu_Help);
                    // Plain help page with no fragment; the section links above and below add
                    // their HelpIndex to this same path.
                    nvContext.Put("NVMenu_HelpUrl", @Utils.MELSATIA_TOKEN + @"/help");

                    string NVMenu_Home = rm.GetString("NVMenu_Home", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVMenu_Home", NVMenu_Home);
                    nvContext.Put("NVMenu_HomeUrl", @Utils.MELSATIA_TOKEN + @"/searchhome");

                    string NVMenu_ImportBookmarks = rm.GetString("NVMenu_ImportBookmarks", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVMenu_ImportBookmarks", NVMenu_ImportBookmarks);
                    nvContext.Put("NVMenu_ImportBookmarksUrl", @Utils.MELSATIA_TOKEN + @"/preferences#PrefIndex_4");

                    string NVMenu_LanguageSettings = rm.GetString("NVMenu_LanguageSettings", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVMenu_LanguageSettings", NVMenu_LanguageSettings);
                    nvContext.Put("NVMenu_LanguageSettingsUrl", @Utils.MELSATIA_TOKEN + @"/preferences#PrefIndex_5");

                    string NVMenu_P2PSettings = rm.GetString("NVMenu_P2PSettings", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVMenu_P2PSettings", NVMenu_P2PSettings);
                    nvContext.Put("NVMenu_P2PSettingsUrl", @Utils.MELSATIA_TOKEN + @"/preferences#PrefIndex_6");


                    // One caption but three link keys: the plain content page and two variants
                    // that add a mylibrary fragment.
                    string NVMenu_ManageContent = rm.GetString("NVMenu_ManageContent", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVMenu_ManageContent", NVMenu_ManageContent);
                    nvContext.Put("NVMenu_ManageContentUrl", @Utils.MELSATIA_TOKEN + @"/content");
                    // The fragment value differs between the two variants: "owp" for the AWP key
                    // and "ows" for the AWS key.
                    nvContext.Put("NVMenu_ManageContentAWPUrl", @Utils.MELSATIA_TOKEN + @"/content" + @"#mylibrary=owp");
                    nvContext.Put("NVMenu_ManageContentAWSUrl", @Utils.MELSATIA_TOKEN + @"/content" + @"#mylibrary=ows");

                    string NVMenu_Mobile = rm.GetString("NVMenu_Mobile", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVMenu_Mobile", NVMenu_Mobile);
                    nvContext.Put("NVMenu_MobileUrl", @Utils.MELSATIA_TOKEN + @"/mobile");

                    string NVMenu_MobileHelp = rm.GetString("NVMenu_MobileHelp", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVMenu_MobileHelp", NVMenu_MobileHelp);
                    nvContext.Put("NVMenu_MobileHelpUrl", @Utils.MELSATIA_TOKEN + @"/help" + @"#HelpIndex=4");

                    string NVMenu_Policy = rm.GetString("NVMenu_Policy", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVMenu_Policy", NVMenu_Policy);
                    nvContext.Put("NVMenu_PolicyUrl", @Utils.MELSATIA_TOKEN + @"/policy");

                    string NVMenu_Preferences = rm.GetString("NVMenu_Preferences", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVMenu_Preferences", NVMenu_Preferences);
                    nvContext.Put("NVMenu_PreferencesUrl", @Utils.MELSATIA_TOKEN + @"/preferences");

                    string NVMenu_ProductTour = rm.GetString("NVMenu_ProductTour", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVMenu_ProductTour", NVMenu_ProductTour);
                    // Unlike the other Url keys this value is a script fragment that ends in
                    // return false, not a path.
                    nvContext.Put("NVMenu_ProductTourUrl", @"launchProductTour();return false;");

                    string NVMenu_ProxyServerSettings = rm.GetString("NVMenu_ProxyServerSettings", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVMenu_ProxyServerSettings", NVMenu_ProxyServerSettings);
                    nvContext.Put("NVMenu_ProxyServerSettingsUrl", @Utils.MELSATIA_TOKEN + @"/preferences#PrefIndex_2");

                    string NVMenu_SiteOwners = rm.GetString("NVMenu_SiteOwners", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVMenu_SiteOwners", NVMenu_SiteOwners);
                    nvContext.Put("NVMenu_SiteOwnersUrl", @Utils.MELSATIA_TOKEN + @"/siteowners");

                    string NVMenu_Support = rm.GetString("NVMenu_Support", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVMenu_Support", NVMenu_Support);
                    nvContext.Put("NVMenu_SupportUrl", @Utils.MELSATIA_TOKEN + @"/help" + @"#HelpIndex=8");

                    // No Url key is put with this caption. NVMelsatiaWidgetsUrl at the end holds
                    // the online share link.
                    string NVMenu_MelsatiaWidgets = rm.GetString("NVMenu_MelsatiaWidgets", Resource.Instance.CurrentCulture);
                    // Caption only; no matching Url key is put at this point.
                    nvContext.Put("NVMenu_MelsatiaWidgets", NVMenu_MelsatiaWidgets);

                    string NVSearchboxTitle = rm.GetString("NVSearchboxTitle", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVSearchboxTitle", NVSearchboxTitle);

                    string NVSearchRadio_All = rm.GetString("NVSearchRadio_All", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVSearchRadio_All", NVSearchRadio_All);

                    string NVSearchRadio_Webpacks = rm.GetString("NVSearchRadio_Webpacks", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVSearchRadio_Webpacks", NVSearchRadio_Webpacks);

                    // The context key keeps this exact spelling, with a lowercase "radio", unlike
                    // its two sibling keys. Templates must use it as written.
                    string NVSearchradio_Websites = rm.GetString("NVSearchradio_Websites", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVSearchradio_Websites", NVSearchradio_Websites);

                    string NVMelsatiaHomeLinkTitle = rm.GetString("NVMelsatiaHomeLinkTitle", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVMelsatiaHomeLinkTitle", NVMelsatiaHomeLinkTitle);

                    string NVMelsatiaPageTitle = rm.GetString("NVMelsatiaPageTitle", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVMelsatiaPageTitle", NVMelsatiaPageTitle);

                    string NVWebpackCollectionTitle = rm.GetString("NVWebpackCollectionTitle", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVWebpackCollectionTitle", NVWebpackCollectionTitle);

                    string NVWebsiteCollectionTitle = rm.GetString("NVWebsiteCollectionTitle", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVWebsiteCollectionTitle", NVWebsiteCollectionTitle);

                    string NVSize = rm.GetString("NVSize", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVSize", NVSize);

                    string NVWebsiteLastUpdated = rm.GetString("NVWebsiteLastUpdated", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVWebsiteLastUpdated", NVWebsiteLastUpdated);

                    string NVWebsiteTags = rm.GetString("NVWebsiteTags", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVWebsiteTags", NVWebsiteTags);

                    string ViewResultTitle = rm.GetString("ViewResultTitle", Resource.Instance.CurrentCulture);
                    nvContext.Put("ViewResultTitle", ViewResultTitle);

                    string NVSeeAllPacks = rm.GetString("NVSeeAllPacks", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVSeeAllPacks", NVSeeAllPacks);

                    string NVSeeAllSites = rm.GetString("NVSeeAllSites", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVSeeAllSites", NVSeeAllSites);

                    // From here some context keys differ from their resource keys: NVEdit reads
                    // "Edit", NVClose reads "CloseWindow", NVDownloading reads
                    // "UIUpdateInProgress" and NVInQueue reads "UIUpdateInQueue". Both names must
                    // be kept in step when renaming.
                    string NVEdit = rm.GetString("Edit", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVEdit", NVEdit);

                    string NVClose = rm.GetString("CloseWindow", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVClose", NVClose);

                    // Caption only; no Url key is put with it.
                    string NVMenu_StatusWindow = rm.GetString("NVMenu_StatusWindow", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVMenu_StatusWindow", NVMenu_StatusWindow);

                    string NVNotDownloaded = rm.GetString("NVNotDownloaded", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVNotDownloaded", NVNotDownloaded);

                    // This caption shares its resource key with other UI text, so changing the
                    // resource text also changes it elsewhere.
                    string NVDownloading = rm.GetString("UIUpdateInProgress", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVDownloading", NVDownloading);

                    string NVInQueue = rm.GetString("UIUpdateInQueue", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVInQueue", NVInQueue);

                    // default context selected menu item
                    nvContext.Put("CurrentHeaderMenu", NVMenu_Home);

                    // initalize to empty
                    nvContext.Put("NVCurrentQuery", String.Empty);
                    // Like NVCurrentQuery, this starts empty so templates that read it before any
                    // search get an empty string instead of a missing key.
                    nvContext.Put("NVSearcherId", String.Empty);

                    // for website widgets
                    nvContext.Put("ShowBreadCrumb", false);

                    // the website of openning online packs and websites
                    nvContext.Put("NVAddWPOnlineUrl", @"http://www.offline-search.example/r/1.3/webpacks?website_language=" 
                            + countryCode + "&filter_language=" + countryCode);

                    // Script fragment rather than a path, calling ShowAddFavorite with an empty
                    // string argument.
                    nvContext.Put("NVAddWSUrl", @"ShowAddFavorite('');return false;");
                    // website link to your website image url
                    nvContext.Put("NVLinksToWebsiteImgUrl", Utils.MELSATIA_TOKEN + @"/images/LinksToWebsite.gif");
                    // These remaining captions are looked up inline without locals; several
                    // resource keys again differ from context keys, for example "AllTag" feeds
                    // NVAllTags and "OnlineLink" feeds NVOnlineLink.
                    nvContext.Put("NVOnlineLink", rm.GetString("OnlineLink", Resource.Instance.CurrentCulture));
                    nvContext.Put("NVLearnMore", rm.GetString("NVLearnMore", Resource.Instance.CurrentCulture));

                    nvContext.Put("NVAllTags", rm.GetString("AllTag", Resource.Instance.CurrentCulture));

                    nvContext.Put("NVLikeThisPack", rm.GetString("LikeThisPack", Resource.Instance.CurrentCulture));
                    nvContext.Put("NVCreateWidget", rm.GetString("CreateWidget", Resource.Instance.CurrentCulture));
                    nvContext.Put("NVShareIt", rm.GetString("ShareIt", Resource.Instance.CurrentCulture));
                    nvContext.Put("NVCreateWidgetMsg2", rm.GetString("CreateWidgetMsg2", Resource.Instance.CurrentCulture));
                    nvContext.Put("NVCreateWidgetMsg3", rm.GetString("CreateWidgetMsg3", Resource.Instance.CurrentCulture));
                    // Fourth online link built from countryCode; like the others it does not use
                    // MELSATIA_TOKEN.
                    nvContext.Put("NVMelsatiaWidgetsUrl", @"http://www.offline-search.example/r/1.3/share?website_language=" + countryCode);

                    // Reached only if every lookup and Put above completed without throwing.
                    contextLoaded = true;
                }
                catch (Exception ex)
                {
                    // The exception is swallowed; keys put before the failure are not removed
                    // here, and contextLoaded stays false so the next call retries from the start.
                    LOG.Error("Could not load message context", ex);
                }
                // True after a full load or an earlier successful load; false when this attempt
                // threw.
                return contextLoaded;
            }
        }
    }
}
