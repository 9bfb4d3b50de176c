namespace Melsatia.Settings
{
	/// <summary>
	/// Menu Settings
	/// </summary>
	public enum CollapseTypes {None = 0,DomainOnly = 1,TitleDomain = 2};

	/// <summary>
	/// Menu Settings
	/// </summary>
	public enum  SearchIndexTypes
	{
		/// <summary>
		/// Parsed from the searchindextype setting as 0 or 1, so order matters.
		/// </summary>
		STYPE_SINGLE, 
		STYPE_MULTIPLE
	};
}
