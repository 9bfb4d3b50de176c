namespace Melsatia.Store
{
	/// <summary>
	/// The comments show the filter pattern form for each type.
	/// </summary>
	public enum FILTER_TYPE
	{
		NO_FILTER 			= 0,  
		TOP_LEVEL_DOMAIN 	= 1,	//.com   
		NEG_TOP_LEVEL_DOMAIN = 2,	//!.com  
		EXACT_DOMAIN		= 3,	//site.com/content/ 
		NEG_EXACT_DOMAIN	= 4,	//!site.com/content/
		SUB_DOMAIN			= 5,	//*site.com/content/
		NEG_SUB_DOMAIN		= 6,	//!*site.com/content/
		// The site kinds the desktop sends a site's filter as (QuaraNix MiscCommands wire codes)
		NONE				= 0,
		WIKIPEDIA			= 1,
		BLOG				= 2,
		GUID				= 3,
		CMS					= 4,
		YAHOO				= 5,
		WP					= 6
	}
}
