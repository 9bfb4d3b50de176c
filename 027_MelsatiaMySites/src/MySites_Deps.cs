using System;

namespace Melsatia.MySites
{
	/// <summary>
	/// Delegate for reporting dependency update progress.
	/// </summary>
	/// <param name="depsDone">Dependencies completed so far.</param>
	/// <param name="depsTotal">Dependencies total.</param>
	/// <param name="currentSite">Dependency's name.</param>
	/// <param name="bytesDone">Bytes downloaded so far from this site.</param>
	/// <param name="pagesDone">Pages downloaded so far from this site.</param>
	public delegate void dlgtMySitesDepsUpdateProgress(int depsDone, int depsTotal, string currentSite, System.Int64 bytesDone, int pagesDone);
}
