/*
 * Plain data holders for the messages that OwnMarshaller writes and reads; they carry no behavior.
 * Each field's type decides which reader fills it: string fields through getAction, int through
 * getInt32, long through getInt64 and bool through getBoolean.
 */
namespace WrapperServices
{
    public class UpdateRequestItem
    {
        public string contenttype;
        public string summarytype;
    }

    public class ServerMsg
    {
        public long id;
        public string title;
        public string excerpt;
        public string details;
        public string url;
        public string msgtype;
        /// <summary>
        /// The @ prefix lets the keyword params serve as a field name.
        /// </summary>
        public string @params;
    }

    public class AccessLogItem
    {
        public long timestamp;
        public string url;
        public string referer;
        public long count;
        public bool success;
    }

    public class QueryLogItem
    {
        public long timestamp;
        public string subscription_id;
        public string query;
        public int results;
        public int clicks;
    }

    public class DeleteDocList
    {
        public string id;
        public string doclist;
    }

    /// <summary>
    /// After a successful unmarshal, string fields are never null, and int and long fields hold -1
    /// wherever the field was empty.
    /// </summary>
    public class Package
    {
        public string id;   
        public long creationtime;
        public string packagetype;
        public int contenttype;  
        public int summarytype; 
        public string packageurl;
        public long packagesize;
        public string imagesurl;
        public long imagessize;
    }

    public class UpdateInfo
    {
        public Package[] packages;

        /// <summary>
        /// Leaves packages null, the same state UpdateInfoUnmarshaller produces for a count of
        /// zero.
        /// </summary>
        public UpdateInfo()
        {
        }

        public UpdateInfo(Package[] packages)
        {
            this.packages = packages;
        }
    }
}
