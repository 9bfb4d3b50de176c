/*
 * Plain holder for one result's title, excerpt, location, summary name and URL.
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
