/*
 * Plain public fields extending MessageStateImpl; the empty constructor leaves every field at its
 * default value.
 */
using Melsatia.Update;
using SylaRio;

namespace Melsatia.MySites
{
	public class MySiteMessageState : MessageStateImpl
	{
		public string siteName;
		public UpdateType type;
		public string updateDoneMessage;
		public Site site;

		/// <summary>
		/// Nothing here keeps done counts within their totals.
		/// </summary>
		public int depsDone;
		public int depsTotal;

		public long bytesDone;
		public int pagesDone;
		public int pagesTotal;
		public string errorMessage;
		public int sitesInQueue;

		public MySiteMessageState()
		{
		}
	}
}
