/*
 * Converts the data classes to and from a line-based text format in which every field is followed
 * by CRLF. Marshallers append fields in a fixed order. The matching unmarshallers walk a received
 * byte buffer from a ref start offset up to end, reading one field per call through getAction and
 * its typed wrappers, so several unmarshallers can be chained over one buffer. List formats write
 * a count field followed by each item, and on reading, the count is checked against the remaining
 * bytes before the array is allocated. Unmarshallers catch their own errors, log them and return
 * null.
 */
using System;
using System.Text;

namespace WrapperServices
{
    /// <summary>
    /// This marshalling class provides Stubs for the following classes in Design Spec:
    /// Package, UpdateInfo, UpdateRequestItem, AccessLogItem, QueryLogItem, 
    /// ServerMsg, DeleteDocList
    /// </summary>
    public class OwnMarshaller
    {
        /// <summary>
        /// This encodes as two bytes in UTF-8. getAction advances by DELIMITER.Length, but
        /// EndOfLinePosition searches for \r\n itself rather than reading this field.
        /// </summary>
        public static readonly string DELIMITER = "\r\n";
        /// <summary>
        /// A default UTF8Encoding, which decodes invalid byte sequences to replacement characters
        /// instead of throwing.
        /// </summary>
        public static readonly UTF8Encoding ENCODER = new UTF8Encoding();

        /// <summary>
        /// The field order must match PackageUnmarshaller exactly, because fields carry no names. A
        /// null package is written as a single empty field.
        /// </summary>
        public static string PackageMarshaller(Package pkg)
        {
            if (pkg != null)
            {
                StringBuilder strb = new StringBuilder();
                // A null string field appends nothing and is read back as an empty string, not as
                // null.
                strb.Append(pkg.contenttype);
                strb.Append(DELIMITER);
                strb.Append(pkg.creationtime);
                strb.Append(DELIMITER);
                strb.Append(pkg.id);
                strb.Append(DELIMITER);
                strb.Append(pkg.imagessize);
                strb.Append(DELIMITER);
                strb.Append(pkg.imagesurl);
                strb.Append(DELIMITER);
                strb.Append(pkg.packagesize);
                strb.Append(DELIMITER);
                strb.Append(pkg.packagetype);
                strb.Append(DELIMITER);
                strb.Append(pkg.packageurl);
                strb.Append(DELIMITER);
                strb.Append(pkg.summarytype);
                strb.Append(DELIMITER);
                return strb.ToString();
            }
            return DELIMITER;
        }

        /// <summary>
        /// Reads nine fields starting at start; on success, start points just past the last one.
        /// Numeric fields that were empty read back as -1.
        /// </summary>
        public static Package PackageUnmarshaller(byte[] buffer, int end, ref int start)
        {
            try
            {
                Package pkg = new Package();
                int length = 0;
                String temp = "";
                // temp only receives the text of numeric fields; string fields are decoded
                // directly into the package through ref.
                pkg.contenttype = getInt32(buffer, end, ref start, ref length, ref temp);
                pkg.creationtime = getInt64(buffer, end, ref start, ref length, ref temp);
                OwnMarshaller.getAction(buffer, end, ref start, ref length, ref pkg.id);
                pkg.imagessize = getInt64(buffer, end, ref start, ref length, ref temp);
                OwnMarshaller.getAction(buffer, end, ref start, ref length, ref pkg.imagesurl);
                pkg.packagesize = getInt64(buffer, end, ref start, ref length, ref temp);
                OwnMarshaller.getAction(buffer, end, ref start, ref length, ref pkg.packagetype);
                OwnMarshaller.getAction(buffer, end, ref start, ref length, ref pkg.packageurl);
                pkg.summarytype = OwnMarshaller.getInt32(buffer, end, ref start, ref length, ref temp);
                return pkg;
            }
            catch
            {
                // After a format or overflow error the package is dropped, and start keeps the
                // advance made up to and including the failing field.
                Console.WriteLine("Exception occurs in package unmarshalling");
            }
            return null;
        }

        /// <summary>
        /// Writes two fields, contenttype then summarytype, in the order
        /// UpdateRequestItemUnmarshaller reads them.
        /// </summary>
        public static string UpdateRequestItemMarshaller(UpdateRequestItem upReq)
        {
            if (upReq != null)
            {
                StringBuilder strb = new StringBuilder();
                strb.Append(upReq.contenttype);
                strb.Append(DELIMITER);
                strb.Append(upReq.summarytype);
                strb.Append(DELIMITER);
                return strb.ToString();
            }
            return DELIMITER;
        }

        /// <summary>
        /// Both fields are read as text, so an empty field becomes an empty string here rather than
        /// -1.
        /// </summary>
        public static UpdateRequestItem UpdateRequestItemUnmarshaller(byte[] buffer, int end, ref int start)
        {
            int length = 0;
            try
            {
                UpdateRequestItem item = new UpdateRequestItem();
                OwnMarshaller.getAction(buffer, end, ref start, ref length, ref item.contenttype);
                OwnMarshaller.getAction(buffer, end, ref start, ref length, ref item.summarytype);
                return item;
            }
            catch
            {
                Console.WriteLine("Exception occurs in updaterequestitemunmarshaller");      
            }
            return null;
        }

        /// <summary>
        /// Only details and title are stripped of carriage returns; every other field is written as
        /// given.
        /// </summary>
        public static string ServerMsgMarshaller(ServerMsg smsg)
        {
            if (smsg != null)
            {
                StringBuilder strb = new StringBuilder();
                // A CRLF inside the text would otherwise end the field early and shift every later
                // field by one position.
                strb.Append(RemoveCarriageReturns(smsg.details));
                strb.Append(DELIMITER);
                strb.Append(smsg.excerpt);
                strb.Append(DELIMITER);
                strb.Append(smsg.id);
                strb.Append(DELIMITER);
                strb.Append(smsg.msgtype);
                strb.Append(DELIMITER);
                strb.Append(smsg.@params);
                strb.Append(DELIMITER);
                strb.Append(RemoveCarriageReturns(smsg.title));
                strb.Append(DELIMITER);
                strb.Append(smsg.url);
                strb.Append(DELIMITER);
                return strb.ToString();
            }
            return DELIMITER;
        }

        /// <summary>
        /// Reads seven fields in the order ServerMsgMarshaller writes them; an empty id reads back
        /// as -1.
        /// </summary>
        public static ServerMsg ServerMsgUnmarshaller(byte[] buffer, int end, ref int start)
        {
            int length = 0;
            try
            {
                string temp = "";
                ServerMsg smsg = new ServerMsg();
                getAction(buffer, end, ref start, ref length, ref smsg.details);
                getAction(buffer, end, ref start, ref length, ref smsg.excerpt);
                smsg.id = getInt64(buffer, end, ref start, ref length, ref temp);
                getAction(buffer, end, ref start, ref length, ref smsg.msgtype);
                getAction(buffer, end, ref start, ref length, ref smsg.@params);
                getAction(buffer, end, ref start, ref length, ref smsg.title);
                getAction(buffer, end, ref start, ref length, ref smsg.url);

                return smsg;
            }
            catch 
            {
                Console.WriteLine("Error in Servermsgunmarshaller ");
            }
            return null;
        }

        public static string AccessLogItemMarshaller(AccessLogItem ali)
        {
            if (ali != null)
            {
                StringBuilder strb = new StringBuilder();
                strb.Append(ali.count);
                strb.Append(DELIMITER);
                strb.Append(ali.referer);
                strb.Append(DELIMITER);
                // success is written as True or False, which is the form getBoolean reads back.
                strb.Append(ali.success);
                strb.Append(DELIMITER);
                strb.Append(ali.timestamp);
                strb.Append(DELIMITER);
                strb.Append(ali.url);
                strb.Append(DELIMITER);
                return strb.ToString();
            }
            return DELIMITER;
        }

        /// <summary>
        /// An empty success field reads as false, and an empty count or timestamp reads as -1, so a
        /// missing value reads the same as a real false or -1.
        /// </summary>
        public static AccessLogItem AccessLogItemUnmarshaller(byte[] buffer, int end, ref int start)
        {
            int length = 0;
            try
            {
                AccessLogItem ali = new AccessLogItem();
                string temp = "";
                ali.count = getInt64(buffer, end, ref start, ref length, ref temp);
                getAction(buffer, end, ref start, ref length, ref ali.referer);
                ali.success = getBoolean(buffer, end, ref start, ref length, ref temp);
                ali.timestamp = getInt64(buffer, end, ref start, ref length, ref temp);
                getAction(buffer, end, ref start, ref length, ref ali.url);
                return ali;
            }
            catch 
            {
                Console.WriteLine("Error in AccessLogItemUnmarshaller");
            }
            return null;
        }

        public static string QueryLogItemMarshaller(QueryLogItem qli)
        {
            if (qli != null)
            {
                StringBuilder strb = new StringBuilder();
                strb.Append(qli.clicks);
                strb.Append(DELIMITER);
                strb.Append(qli.query);
                strb.Append(DELIMITER);
                strb.Append(qli.results);
                strb.Append(DELIMITER);
                strb.Append(qli.subscription_id);
                strb.Append(DELIMITER);
                strb.Append(qli.timestamp);
                strb.Append(DELIMITER);
                return strb.ToString();
            }
            return DELIMITER;
        }

        /// <summary>
        /// clicks and results are read as int and timestamp as long. A value outside the int range
        /// throws OverflowException, and the item is then dropped as null.
        /// </summary>
        public static QueryLogItem QueryLogItemUnmarshaller(byte[] buffer, int end, ref int start)
        {
            int length = 0;
            try
            {
                string temp = "";
                QueryLogItem qli = new QueryLogItem();
                qli.clicks = getInt32(buffer, end, ref start, ref length, ref temp);
                getAction(buffer, end, ref start, ref length, ref qli.query);
                qli.results = getInt32(buffer, end, ref start, ref length, ref temp);
                getAction(buffer, end, ref start, ref length, ref qli.subscription_id);
                qli.timestamp = getInt64(buffer, end, ref start, ref length, ref temp);
                return qli;
            }
            catch 
            {
                Console.WriteLine("Error in QueryLogItemUnmarshaller");
            }
            return null;
        }

        /// <summary>
        /// doclist is written first and id second, which is the reverse of the order the class
        /// declares them in.
        /// </summary>
        public static string DeleteDocListMarshaller(DeleteDocList ddl)
        {
            if (ddl != null)
            {
                StringBuilder strb = new StringBuilder();
                strb.Append(ddl.doclist);
                strb.Append(DELIMITER);
                strb.Append(ddl.id);
                strb.Append(DELIMITER);
                return strb.ToString();
            }
            return DELIMITER;
        }

        /// <summary>
        /// Reads doclist and then id, both as text; doclist stays a single string and is not split
        /// any further here.
        /// </summary>
        public static DeleteDocList DeleteDocListUnmarshaller(byte[] buffer, int end, ref int start)
        {
            int length = 0;
            try
            {
                DeleteDocList ddl = new DeleteDocList();
                getAction(buffer, end, ref start, ref length, ref ddl.doclist);
                getAction(buffer, end, ref start, ref length, ref ddl.id);
                return ddl;
            }
            catch{
                Console.WriteLine("Error in deletedoc list unmarshaller");
            }
            return null;
        }

        /// <summary>
        /// A null UpdateInfo, null packages and an empty packages array all produce the same 0\r\n,
        /// which UpdateInfoUnmarshaller reads back as null packages.
        /// </summary>
        public static string UpdateInfoMarshaller(UpdateInfo upinfo)
        {
            if (upinfo != null && upinfo.packages != null && upinfo.packages.Length > 0)
            {
                StringBuilder strb = new StringBuilder();
                strb.Append(upinfo.packages.Length);
                strb.Append(DELIMITER);
                foreach (Package item in upinfo.packages)
                {
                    strb.Append(PackageMarshaller(item));
                }
                return strb.ToString();
            }
            return "0" + DELIMITER;
        }

        /// <summary>
        /// Input of 1\r\n followed by nine package fields gives one package. Input of 0\r\n, or an
        /// empty count field read as -1, leaves packages null. The method returns null when reading
        /// the count fails or when the size check throws.
        /// </summary>
        public static UpdateInfo UpdateInfoUnmarshaller(byte[] buffer, int end, ref int start)
        {            
            try
            {
                int length;
                string temp = "";
                length = 0;
                int listLength = getInt32(buffer, end, ref start, ref length, ref temp);
                // Stops a corrupt count from allocating a huge array before any item has been
                // read.
                CheckListLength(listLength, end, start);
                
                UpdateInfo upinfo = new UpdateInfo();
                if (listLength > 0)
                {
                    upinfo.packages = new Package[listLength];
                }
                else
                {
                    upinfo.packages = null;
                }
                for (int i = 0; i < listLength; i++)
                {
                    // Each item unmarshaller catches its own errors, so a bad package becomes a
                    // null entry and the loop moves on to the next one.
                    upinfo.packages[i] = PackageUnmarshaller(buffer, end, ref start);
                }
                return upinfo;
            }
            catch
            {
                Console.WriteLine("Exception caught in updateInfoUnmarshaller ");
            }
            return null;
        }

        /// <summary>
        /// Null and empty arrays both become 0\r\n, so a round trip through the matching
        /// unmarshaller turns an empty array into null.
        /// </summary>
        public static string QueryLogItemArrayMarshaller(QueryLogItem[] qli)
        {
            if (qli != null && qli.Length > 0)
            {
                StringBuilder strb = new StringBuilder();
                strb.Append(qli.Length);
                strb.Append(DELIMITER);
                foreach (QueryLogItem item in qli)
                {
                    strb.Append(QueryLogItemMarshaller(item));
                }
                return strb.ToString();
            }
            return "0" + DELIMITER;
        }

        /// <summary>
        /// Reads the count first and then that many items. A count of 0 or -1 returns null rather
        /// than an empty array.
        /// </summary>
        public static QueryLogItem[] QueryLogItemArrayUnmarshaller(byte[] buffer, int end, ref int start)
        {
            try
            {
                int length = 0;
                string temp = "";
                int listLength = getInt32(buffer, end, ref start, ref length, ref temp);
                CheckListLength(listLength, end, start);
                QueryLogItem[] qli = null;
                if (listLength > 0)
                {
                    qli = new QueryLogItem[listLength];
                    for (int i = 0; i < listLength; i++)
                    {
                        // A failed item is stored as null; the loop continues from wherever that
                        // item's reading left start.
                        qli[i] = QueryLogItemUnmarshaller(buffer, end, ref start);
                    }
                }
                return qli;
            }
            catch
            {
                Console.WriteLine("Error in queryLogItemArrayMarshaller, stopping");
            }
            return null;
        }

        /// <summary>
        /// Each DeleteDocList contributes two fields after the count, or one empty field when the
        /// entry is null.
        /// </summary>
        public static string DeleteDocListArrayMarshaller(DeleteDocList[] ddl)
        {
            if (ddl != null && ddl.Length > 0)
            {
                StringBuilder strb = new StringBuilder();
                strb.Append(ddl.Length);
                strb.Append(DELIMITER);
                foreach (DeleteDocList item in ddl)
                {
                    strb.Append(DeleteDocListMarshaller(item));
                }
                return strb.ToString();
            }
            return "0" + DELIMITER;
        }

        public static DeleteDocList[] DeleteDocListArrayUnmarshaller(byte[] buffer, int end, ref int start)
        {
            try
            {
                int length = 0;
                string temp = "";
                int listLength = getInt32(buffer, end, ref start, ref length, ref temp);
                CheckListLength(listLength, end, start);
                DeleteDocList[] ddl = null;
                if (listLength > 0)
                {
                    ddl = new DeleteDocList[listLength];
                    for (int i = 0; i < listLength; i++)
                    {
                        ddl[i] = DeleteDocListUnmarshaller(buffer, end, ref start);
                    }
                }
                return ddl;
            }
            catch
            {
                Console.WriteLine("Error in queryLogItemArrayMarshaller, stopping");
            }
            return null;
        }

        public static string ServerMsgArrayMarshaller(ServerMsg[] smsg)
        {
            if (smsg != null && smsg.Length > 0)
            {
                StringBuilder strb = new StringBuilder();
                strb.Append(smsg.Length);
                strb.Append(DELIMITER);
                foreach (ServerMsg item in smsg)
                {
                    strb.Append(ServerMsgMarshaller(item));
                }
                return strb.ToString();
            }
            return "0" + DELIMITER;
        }

        /// <summary>
        /// details and title were stripped of carriage returns on writing, so CRLF inside them
        /// cannot split a message into extra fields here.
        /// </summary>
        public static ServerMsg[] ServerMsgArrayUnmarshaller(byte[] buffer, int end, ref int start)
        {
            try
            {
                int length = 0;
                string temp = "";
                int listLength = getInt32(buffer, end, ref start, ref length, ref temp);
                CheckListLength(listLength, end, start);
                ServerMsg[] smsg = null;
                if (listLength > 0)
                {
                    smsg = new ServerMsg[listLength];
                    for (int i = 0; i < listLength; i++)
                    {
                        smsg[i] = ServerMsgUnmarshaller(buffer, end, ref start);
                    }
                }
                return smsg;
            }
            catch
            {
                Console.WriteLine("Error in queryLogItemArrayMarshaller, stopping");
            }
            return null;
        }

        public static string UpdateRequestItemArrayMarshaller(UpdateRequestItem[] urn)
        {
            if (urn != null && urn.Length > 0)
            {
                StringBuilder strb = new StringBuilder();
                strb.Append(urn.Length);
                strb.Append(DELIMITER);
                foreach (UpdateRequestItem item in urn)
                {
                    strb.Append(UpdateRequestItemMarshaller(item));
                }
                return strb.ToString();
            }
            return "0" + DELIMITER;
        }

        /// <summary>
        /// Uses the same count-then-items layout as the other list readers, with two text fields
        /// per item.
        /// </summary>
        public static UpdateRequestItem[] UpdateRequestItemArrayUnmarshaller(byte[] buffer, int end, ref int start)
        {
            try
            {
                int listLength;
                int length = 0;
                string temp = "";
                listLength = getInt32(buffer, end, ref start, ref length, ref temp);
                CheckListLength(listLength, end, start);
                UpdateRequestItem[] urn = null;
                if (listLength > 0)
                {
                    urn = new UpdateRequestItem[listLength];
                    for (int i = 0; i < listLength; i++)
                    {
                        urn[i] = UpdateRequestItemUnmarshaller(buffer, end, ref start);
                    }
                }
                return urn;
            }
            catch
            {
                Console.WriteLine("Error in queryLogItemArrayMarshaller, stopping");
            }
            return null;
        }

        public static string AccessLogItemArrayMarshaller(AccessLogItem[] ali)
        {
            if (ali != null && ali.Length > 0)
            {
                StringBuilder strb = new StringBuilder();
                strb.Append(ali.Length);
                strb.Append(DELIMITER);
                foreach (AccessLogItem item in ali)
                {
                    strb.Append(AccessLogItemMarshaller(item));
                }
                return strb.ToString();
            }
            return "0" + DELIMITER;
        }

        /// <summary>
        /// Entries for which AccessLogItemUnmarshaller failed are left as null in the returned
        /// array.
        /// </summary>
        public static AccessLogItem[] AccessLogItemArrayUnmarshaller(byte[] buffer, int end, ref int start)
        {
            try
            {
                int length = 0;
                string temp = "";
                int listLength = getInt32(buffer, end, ref start, ref length, ref temp);
                CheckListLength(listLength, end, start);
                AccessLogItem[] list = null;
                if (listLength > 0)
                {
                    list = new AccessLogItem[listLength];
                    for (int i = 0; i < listLength; i++)
                    { 
                        list[i] = AccessLogItemUnmarshaller(buffer, end, ref start);
                    }
                }
                return list;
            }
            catch
            {
                Console.WriteLine("Error in queryLogItemArrayMarshaller, stopping");
            }
            return null;
        }

        /// <summary>
        /// Only '\r' is removed. EndOfLinePosition matches '\r' immediately followed by '\n', so a
        /// lone '\n' left in the text can no longer end a field.
        /// </summary>
        private static string RemoveCarriageReturns(string value)
        {
            // a field must not contain CRLF; keeping only '\n' preserves the line breaks
            return value == null ? null : value.Replace("\r", "");
        }

        /// <summary>
        /// With 10 bytes left between start and end, at most 5 items pass. A count of 6 throws
        /// ArgumentOutOfRangeException, which the calling list unmarshaller catches and turns into
        /// null. Zero and negative counts pass unchecked.
        /// </summary>
        private static void CheckListLength(int listLength, int end, int start)
        {
            // every list item takes at least one delimited field in the remaining bytes
            if (listLength > 0 && listLength > (end - start) / DELIMITER.Length)
            {
                throw new ArgumentOutOfRangeException("listLength");
            }
        }

        /// <summary>
        /// Returns the index of the '\r' of the first CRLF at or after start, or -1 if there is
        /// none. The loop stops one byte before end so that buffer[start + 1] stays inside the
        /// range. Scanning raw bytes is sound for UTF-8 text, because multi-byte sequences never
        /// contain the bytes 0x0D or 0x0A.
        /// </summary>
        protected static int EndOfLinePosition(byte[] buffer, int start, int end)
        {
            while (start < end - 1)
            {
                if (buffer[start] == '\r' && buffer[start + 1] == '\n')
                {
                    return start;
                }
                start++;
            }
            return -1;
        }

        /// <summary>
        /// Decodes the field at start into temp, sets length to its byte count and moves start past
        /// the delimiter. For the bytes 12\r\nab\r\n with start 0 and end 8, the CRLF is at index
        /// 2, so temp becomes 12, length 2 and start 4. A second call gives ab and start 8. An
        /// empty field yields an empty string and advances start by 2.
        /// </summary>
        public static void getAction(byte[] buffer, int end, ref int start, ref int length, ref String temp)
        {
            length = EndOfLinePosition(buffer, start, end) - start;
            // Any length that is not positive gives an empty string, so temp is never left null.
            temp = (length > 0) ? ENCODER.GetString(buffer, start, length) : "";
            start += length + DELIMITER.Length;            
        }

        /// <summary>
        /// An empty field reads as false. Otherwise Convert.ToBoolean accepts True or False in any
        /// letter case and throws FormatException for any other text.
        /// </summary>
        public static bool getBoolean(byte[] buffer, int end, ref int start, ref int length, ref String temp)
        {
            getAction(buffer, end, ref start, ref length, ref temp);
            if (temp == string.Empty)
            {
                return false;
            }
            else
            {
                return Convert.ToBoolean(temp);
            }
        }

        /// <summary>
        /// An empty field reads as -1, the same as a written -1. Non-numeric text throws
        /// FormatException and out-of-range text throws OverflowException; callers' catch blocks
        /// turn these into null results or a stopped MessageSwitcher.
        /// </summary>
        public static int getInt32(byte[] buffer, int end, ref int start, ref int length, ref String temp)
        {
            getAction(buffer, end, ref start, ref length, ref temp);
            if (temp == string.Empty)
            {
                return -1;
            }
            else
            {
                return Convert.ToInt32(temp);
            }
        }

        /// <summary>
        /// Works like getInt32 but for the 64-bit fields such as timestamps, sizes, counts and ids.
        /// </summary>
        public static long getInt64(byte[] buffer, int end, ref int start, ref int length, ref String temp)
        {
            getAction(buffer, end, ref start, ref length, ref temp);
            if (temp == string.Empty)
            {
                return -1;
            }
            else
            {
                return Convert.ToInt64(temp);
            }
        }        

                 
    }
}
