/*
 * Declares a message-only exception and delegate signatures whose parameters carry page or
 * dependency counts, site or store names and an UpdateType.
 */
namespace Melsatia.MySites
{
    using System;

    using Melsatia.Update;

    public class IndexerException : Exception
    {
        /// <summary>
        /// Hands the text to Exception's message; this constructor offers no way to attach an inner
        /// exception.
        /// </summary>
        public IndexerException(String msg)
            : base(msg)
        {
        }
    }

    /// <summary>
    /// Has the same parameters as dlgtMySitesIndexerProgress, yet C# treats the two delegate types
    /// as distinct and not assignable to each other.
    /// </summary>
    public delegate void dlgtIndexerProgress(Int32 pagesDone, Int32 pagesTotal, String currentSite);

    public delegate void dlgtMySitesException(String errorMessage, Site site, UpdateType type);

    public delegate void dlgtMySitesIndexerProgress(Int32 pagesDone, Int32 pagesTotal, String currentSite);

    public delegate void dlgtMySitesRewriteProgress(Int32 pagesDone, Int32 pagesTotal, String siteName);

    public delegate void dlgtMySitesUpdateDone(String updateDoneMessage, Site site, UpdateType type);

    /// <summary>
    /// Alone among these callbacks, it reports a byte count, typed Int64 so totals past Int32's
    /// range still fit.
    /// </summary>
    public delegate void dlgtMySitesUpdateProgress(Int32 depsDone, Int32 depsTotal, String currentSite, Int64 bytesDone, Int32 pagesDone);

    public delegate void dlgtMySitesUpdateStarted(String storeName, UpdateType type);

    public delegate void dlgtRewriteProgress(Int32 pagesDone, Int32 pagesTotal);
}
