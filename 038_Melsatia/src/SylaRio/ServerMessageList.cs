/*
 * Keeps news messages from the server in a hashtable keyed by message id, restores them from
 * messages.xml at start and writes them back when StoreMessages is called. The single instance
 * loads the file first, then raises the last-seen message id to the value saved in the app
 * settings, then fetches once at once and once a day on a timer. A fetch adds new messages or
 * drops the ones named by delete_doc messages. Reading messages removes them and advances the
 * last-seen id, which is persisted to the settings and sent on every fetch.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Xml;
using System.Xml.XPath;
using System.IO;
using System.Threading;

using log4net;

using Melsatia.Update;
using Melsatia.Utilities;
using Melsatia.Settings;
using Melsatia.XMLStore;
using Melsatia.SessionManager;
using WrapperServices;

namespace SylaRio
{
    /// <summary>
    /// Keeps the news messages received from the server.
    /// </summary>
    public class ServerMessageList
    {
        private static readonly ILog LOG = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Milliseconds, used as both the timer's due time and its period.
        /// </summary>
        private const long TIMER_PERIOD = 86400000;	// one day

        private Hashtable m_MessageTable;
        private static ServerMessageList _self;
        /// <summary>
        /// Held in a field so the timer stays referenced for the life of the instance and keeps
        /// firing.
        /// </summary>
        private Timer m_timer;
        /// <summary>
        /// Highest message id seen so far; it starts at zero and only grows, through
        /// SetLastMessageId.
        /// </summary>
        private long lastMessageId;
	    private static object instanceLock = new object();
        
        public static ServerMessageList Instance
        {
            get
            {
                lock (instanceLock)
                {
                    if (_self == null)
                        _self = new ServerMessageList();
                    return _self;
                }
            }
        }

        /// <summary>
        /// Set by LoadMessages, so StoreMessages writes to the same file the constructor read.
        /// </summary>
        private string persistentMessageFile = String.Empty;
        private ServerMessageList()
        {
            m_MessageTable = new Hashtable();
            LoadMessages();			// load existing messages (if any) and populate _hashtable
            // Runs after LoadMessages, which may already have raised the id from the file's items;
            // the saved setting replaces it only if larger, e.g. file ids 5 and 9 with a saved 7
            // leaves 9.
            SetLastMessageId(MetaDataStore.Instance.GetMelsatiaAppSettings().LastMessageId);
            // The first timed fetch runs one period from now, then once every period.
            m_timer = new Timer(new TimerCallback(GetServerMessages), null, TIMER_PERIOD, TIMER_PERIOD);
            // This first fetch runs synchronously on the constructing thread, so the first
            // Instance call waits for the server request.
            GetServerMessages(null);
        }


        private void GetServerMessages(object obj)
        {
            try
            {
                    ServerMsg[] msgs = null;
                    // Sends the last-seen id together with the session cookie, current version and
                    // language code; this method never advances that id itself.
                    msgs = ServiceManager.W2G.doGetServerMsg(SessionService.Instance.Cookie, UpdateManager.Instance.GetCurrentVersion(), GetLastMessageId(), Melsatia.LanguageSetting.LanguageOptions.GetLanguageCountryCode());
                    // Locked because this method also runs as a timer callback on a thread-pool
                    // thread while callers read or flush the table.
                    lock (m_MessageTable)
                    {
                        // A null msgs array throws here, and the outer catch only logs it.
                        foreach (ServerMsg msg in msgs)
                        {
                            if (msg != null)
                            {
                                try
                                {
                                    // delete_doc is matched in any letter case; its params hold
                                    // comma-separated ids, e.g. " 4, x,7" removes 4 and 7 and
                                    // skips x.
                                    if (msg.msgtype.ToLower() == "delete_doc")
                                    {
                                        string[] ids = msg.@params.Split(',');
                                        foreach (string s in ids)
                                        {
                                            long id;
                                            if (long.TryParse(s.Trim(), out id))
                                                m_MessageTable.Remove(id);
                                        }
                                    }
                                    else
                                    {
                                        // Hashtable.Add throws on a repeated id, so a message
                                        // already held is kept and the new copy is only logged.
                                        m_MessageTable.Add(msg.id, msg);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LOG.Error("Failed to Add message " + msg.id + " to system: ", ex);
                                }
                            }
                        }
                    }
            }
            catch (Exception ex)
            {
                LOG.Error("Can't get messages from server : ", ex);
            }
        }

       

        ///<summary>
        /// Return the last message id
        ///</summary>
        ///<returns>Last message id</returns>
        private long GetLastMessageId()
        {
            return lastMessageId;
        }

        ///<summary>
        /// Set the last message id just in case the program exits and starts again
        ///</summary>
        private void SetLastMessageId(long Id)
        {
            try
            {
                // The id only ever rises, so older ids have no effect; each rise writes the whole
                // app settings through MetaDataStore, and any failure is swallowed.
                if (Id > lastMessageId)
                {
                    lastMessageId = Id;
                    MelsatiaAppSettings.Instance.LastMessageId = Id;
                    MetaDataStore.Instance.SetMelsatiaAppSettings(MelsatiaAppSettings.Instance.Args);
                }
            }
            catch { }
        }
        ///<summary>
        /// Remove the messages from the message queue that has been read by the user	
        ///</summary>
        public void UpdateQueueMessages(string ids)
        {
            // Ids arrive joined by underscores, e.g. "12_15" raises the last-seen id to 15 (if
            // larger) and removes both messages.
            string[] subIds = ids.Split('_');
            if (subIds != null)
            {
                foreach (string s in subIds)
                {
                    try
                    {
                        // A non-numeric or empty part throws FormatException; it is logged for
                        // that part and the remaining parts are still processed.
                        long subId = Convert.ToInt64(s);
                        SetLastMessageId(subId);
                        if (m_MessageTable.ContainsKey(subId))
                            m_MessageTable.Remove(subId);
                    }
                    catch (Exception ex)
                    {
                        LOG.Error("Erro while processing subid: ", ex);
                    }

                }
            }
        }
        public ServerMsg[] GetAllMessages()
        {
            ServerMsg[] ServerMsgArray;
            // Copies the values under the lock, so the caller gets a snapshot in hashtable order,
            // not sorted by id.
            lock (m_MessageTable)
            {
                ServerMsgArray = new ServerMsg[m_MessageTable.Count];
                m_MessageTable.Values.CopyTo(ServerMsgArray, 0);
            }
            return ServerMsgArray;
        }

        public void Flush()
        {
            lock (m_MessageTable)
            {
                m_MessageTable.Clear();
            }
        }

        private void LoadMessages()
        {
            XPathDocument x = null;
            XPathNavigator nav = null;
            XPathNodeIterator iterator = null;
            persistentMessageFile = System.IO.Path.Combine(DataPath.Instance.GetDataPath(), "Melsatia");
            persistentMessageFile = System.IO.Path.Combine(persistentMessageFile, "Database");
            persistentMessageFile = System.IO.Path.Combine(persistentMessageFile, "messages.xml");
            try
            {

                if (File.Exists(persistentMessageFile))
                {
                    XmlReaderSettings settings = new XmlReaderSettings();
                    // DTDs are rejected and no external resources are resolved while the file is
                    // read.
                    settings.DtdProcessing = DtdProcessing.Prohibit;
                    settings.XmlResolver = null;
                    using (XmlReader reader = XmlReader.Create(persistentMessageFile, settings))
                    {
                        x = new XPathDocument(reader);
                    }
                    nav = x.CreateNavigator();
                    // Selects item elements at any depth, which matches the items
                    // WriteMessageDetails writes under the news root.
                    XPathExpression expression = nav.Compile("//item");
                    iterator = nav.Select(expression);
                    // The table is cleared only after the file parses, so a missing or unreadable
                    // file leaves it as it was.
                    Flush();
                }
                else
                    return;
                while (iterator.MoveNext())
                {
                    ServerMsg currentMsg = new ServerMsg();
                    XPathNavigator navigate = iterator.Current.Clone();
                    // Items with no child elements are skipped.
                    if (navigate.HasChildren)
                    {
                        XPathNodeIterator it = navigate.SelectChildren(XPathNodeType.Element);
                        while (it.MoveNext())
                        {
                            // A non-numeric id throws outside the inner try and ends the whole
                            // load in the outer catch; items added before it stay in the table.
                            SetMessageProperty(currentMsg, it.Current.LocalName, it.Current.Value);
                        }
                        try
                        {
                            // For a repeated id the first item is kept and the later one is only
                            // logged.
                            m_MessageTable.Add(currentMsg.id, currentMsg);
                        }
                        catch (Exception ex)
                        {
                            LOG.Error("Error adding messages to hashtable: " + ex.Message);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                LOG.Error("Error Processing Messages.xml :" + ex.Message);
            }
        }

        private void SetMessageProperty(ServerMsg msg, string localName, string localValue)
        {
            // An empty value leaves the field at its default, and unknown element names are
            // ignored.
            if (localValue != null && localValue != string.Empty)
            {
                switch (localName)
                {
                    case "id":
                        msg.id = Convert.ToInt64(localValue);
                        // As a result, loading the file raises the last-seen id to the highest id
                        // it contains.
                        SetLastMessageId(msg.id);
                        break;
                    case "type":
                        msg.msgtype = localValue;
                        break;
                    case "title":
                        msg.title = localValue;
                        break;
                    case "excerpt":
                        msg.excerpt = localValue;
                        break;
                    case "url":
                        msg.url = localValue;
                        break;
                    case "details":
                        msg.details = localValue;
                        break;
                    default:
                        break;
                }
            }
        }

        public void StoreMessages()
        {
            try
            {
                string strXml = GetMessagesXML();
                XmlDocument MessageXML = new XmlDocument();
                // The string is parsed again before saving, and the save overwrites the file;
                // errors from building, parsing or writing are only logged.
                MessageXML.LoadXml(strXml);
                MessageXML.Save(persistentMessageFile);

            }
            catch (Exception xmlError)
            {
                LOG.Error("Error saving XML to disk" + xmlError.Message);
            }
        }


        private string GetMessagesXML()
        {
            try
            {
                ServerMsg[] msgs = this.GetAllMessages();
                if (msgs != null && msgs.Length > 0)
                {
                    StringWriter stringWriter = new StringWriter();
                    XmlTextWriter xmlWriter = new XmlTextWriter(stringWriter);
                    xmlWriter.WriteStartElement("news");
                    foreach (ServerMsg m in msgs)
                        WriteMessageDetails(xmlWriter, m);
                    xmlWriter.WriteEndElement();
                    xmlWriter.Close();
                    string xml = stringWriter.ToString();
                    stringWriter.Close();
                    return xml;
                }
                // An empty table still writes an empty news root, so the next load finds no items.
                return "<news/>";
            }			
            catch (Exception cs)
            {
                LOG.Error("Could not create xml from hashtable :" + cs.Message);
                // Rethrown so that StoreMessages skips the save; the error is therefore logged
                // twice.
                throw;
            }
        }
        private void WriteMessageDetails(XmlTextWriter xmlWriter, ServerMsg msg)
        {
            xmlWriter.WriteStartElement("item");
            // These element names must match the cases in SetMessageProperty for a message to load
            // back.
            xmlWriter.WriteElementString("id", msg.id.ToString());
            xmlWriter.WriteElementString("type", msg.msgtype);
            xmlWriter.WriteElementString("title", msg.title);
            xmlWriter.WriteElementString("url", msg.url);
            xmlWriter.WriteStartElement("excerpt");
            // CDATA keeps any markup in the excerpt intact; XmlTextWriter throws ArgumentException
            // if the text contains "]]>", which makes StoreMessages fail and log the error.
            xmlWriter.WriteCData(msg.excerpt);
            xmlWriter.WriteEndElement();
            xmlWriter.WriteElementString("details", msg.details);
            xmlWriter.WriteEndElement();
        }
    }
}
