/*
 * Holds two long codes, a content type and a summary type, as plain settable properties.
 */
namespace Melsatia.Store
{
	public class Packagetype
	{
		protected long _contentType;
		protected long summaryType;

		public long ContentType
		{
			get { return _contentType; }
			set { _contentType= value; }
		}

		public long SummaryType
		{
			get { return summaryType; }
			set { summaryType= value; }
		}
	}
}
