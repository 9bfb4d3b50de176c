/*
 * Plain container of five public string fields, with no behavior.
 */
namespace AccessLucene
{
	public class Result
	{
		public string Title;
		public string Excerpt;
		public string Location;
		public string SummaryName;
		public string Url;
	}
}
