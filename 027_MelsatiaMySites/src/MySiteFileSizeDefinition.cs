namespace Melsatia.MySites
{
	/// <summary>
	/// The per-file size setting of a site (Site.FileSize) that sets no limit; the crawler reads -1 as
	/// "no per-file limit".
	/// </summary>
	public enum MySiteFileSizeDefinition
	{
		Unlimited = -1
	}
}
