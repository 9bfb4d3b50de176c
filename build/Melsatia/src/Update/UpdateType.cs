namespace Melsatia.Update
{
	/// <summary>
	/// How an update of a pack or site was asked for, and what it fetches.
	/// </summary>
	public enum UpdateType
	{
		NONE = 0,
		/// <summary>Started by the user.</summary>
		Manual,
		/// <summary>Started by the scheduler.</summary>
		Auto,
		/// <summary>The first crawl of a site just added.</summary>
		NEWSITE,
		/// <summary>A site's index only.</summary>
		INDEX,
		/// <summary>A site's pages with their links, images and style sheets.</summary>
		INDEX_LINKS_IMAGES_STYLE,
		/// <summary>New packages of a pack subscription.</summary>
		UPDATE_PACKAGE
	}
}
