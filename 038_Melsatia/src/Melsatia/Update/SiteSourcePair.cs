using Melsatia.MySites;

namespace Melsatia.Update
{
	/// <summary>
	/// Pairs a site with the kind of update to run for it.
	/// </summary>
	internal class SiteSourcePair
	{
		internal Site site;
		internal UpdateType type;

		internal SiteSourcePair(Site site, UpdateType type)
		{
			this.site = site;
			this.type = type;
		}
	}
}
