/*
 * Tracks language-pack download requests and reports their progress as JSON over HTTP, through one
 * shared instance. AddNewLanguageRequest is the entry point: it reuses, re-queues or replaces an
 * existing fetcher for the same culture, or starts a new background download. Fetchers raise Alarm
 * when they finish, which lands in OnLangPackDownloadComplete. That handler applies the newest
 * successful pack and posts a tray-popup message through the registered message service. All reads
 * and writes of the fetcher list happen under objLockLanguageResource, because downloads complete
 * on their own threads.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Text;
using System.Threading;
using SylaRio;
using System.Diagnostics;
using Melsatia.Globalization;
using Melsatia.Installer;
using Melsatia.Utilities;


namespace Melsatia.WebServer.Requests.Handler
{
    public class LanguageResourceManagerRH : HtmlTemplateReader, IMessagePublisher
    {

        /// <summary>
        /// Lazily creates the single instance under instanceLock; the constructor takes the same
        /// lock again, which is allowed because .NET monitors are re-entrant on the same thread.
        /// </summary>
        public static LanguageResourceManagerRH Instance
        {
            get
            {
                lock (instanceLock)
                {
                    if (_self == null)
                    {
                        _self = new LanguageResourceManagerRH();
                    }
                }
                return _self;
            }
        }
        /// <summary>
        /// Holds GetLanguageResource entries ordered from oldest to most recently requested; the
        /// completion handler and the status JSON both rely on the newest request being last.
        /// </summary>
        private ArrayList LanguageResourceFetchers;

        /// <summary>
        /// Guards LanguageResourceFetchers, which request threads, status requests and
        /// download-completion callbacks all touch.
        /// </summary>
        private object objLockLanguageResource = new object();
        private string fetchLanguage = string.Empty;
        /// <summary>
        /// Filled by Process and read by SendResponse, so Process must run before SendResponse for
        /// the output to reflect the current state.
        /// </summary>
        private string responseString = string.Empty;
        /// <summary>
        /// Supplies the localized header text for the tray popups built in SendMessage.
        /// </summary>
        protected Resource rm;
        /// <summary>
        /// Message endpoint named "Melsatia.GetLanguageResource"; Send routes every outgoing
        /// message through it.
        /// </summary>
        private MessageServiceImpl langMsgService = null;

        protected LanguageResourceManagerRH()
        {
            lock (instanceLock)
            {
                LanguageResourceFetchers = new ArrayList();

                // Sets the static logger here, so LOG stays null until the first instance is
                // constructed.
                LOG = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
                rm = Resource.Instance.GetResource();
                langMsgService = new MessageServiceImpl("Melsatia.GetLanguageResource", this, null);
            }
        }
        /// <summary>
        /// Maps the success popup ID and the failure popup ID for both sending and receiving, then
        /// registers the service; SendMessage only emits these two IDs.
        /// </summary>
        public void RegisterService()
        {
            ArrayList msgs = new ArrayList();
            msgs.Add(Convert.ToInt32(PredefinedMessages.INSTR_SHOW_TRAYPOPUP2));
            msgs.Add(Convert.ToInt32(PredefinedMessages.INSTR_SHOW_TRAYPOPUP3));

            ArrayList lstSend = new ArrayList();
            lstSend.AddRange(msgs);
            int[] sendMsgs = (int[])lstSend.ToArray(typeof(int));
            langMsgService.AddMessageMapping(MessageCategory.Send, sendMsgs);
            int[] recvMsgs = (int[])msgs.ToArray(typeof(int));
            langMsgService.AddMessageMapping(MessageCategory.Receive, recvMsgs);
            langMsgService.RegisterService();
        }
        public bool Send(IMessage message)
        {

            return MessageController.Instance.Send(langMsgService, message);
        }


        /// <summary>
        /// Ignores the query and builds the status snapshot now, so a later SendResponse returns
        /// the state as of this call.
        /// </summary>
        public override bool Process(QueryString qs, HttpHeaders hh, string url, string path, string reqType)
        {
            responseString = FormCurrentStatusXml();
            return true;
        }

        /// <summary>
        /// Always answers 200 with the text content type, even when no downloads are tracked.
        /// </summary>
        public override bool SendResponse(Connection conn)
        {
            conn.WriteEntireResponseFromString(200, Connection.TEXTCONTENTTYPE, responseString, false);
            return true;
        }

        private static LanguageResourceManagerRH _self = null;
        private static Object instanceLock = new Object();

        /// <summary>
        /// Produces {"Response":{}} when the list is empty; otherwise produces
        /// {"Response":{"Language":[...]}} with one CurrentLanguage/Status object per fetcher.
        /// </summary>
        private string FormCurrentStatusXml()
        {
            JSONUtils json = new JSONUtils();
            json.JSONWriteObjectStartElement();
            json.JSONWriteNameElement("Response");
            json.JSONWriteObjectStartElement();
            lock (objLockLanguageResource)
            {
                if (LanguageResourceFetchers.Count > 0)
                {
                    json.JSONWriteNameElement("Language");
                    json.JSONWriteArrayStartElement();
                    // Walks backwards so the most recent request is listed first; a separator is
                    // written after every element except the one at index 0, which is emitted
                    // last.
                    for (int i = LanguageResourceFetchers.Count - 1; i >= 0; i--)
                    {
                        GetLanguageResource temp = (GetLanguageResource)LanguageResourceFetchers[i];
                        json.JSONWriteObjectStartElement();
                        json.JSONWriteNameValueElement("CurrentLanguage", LanguageList.getNameFromCultureInfo(temp.DownloadLanguageCulture));
                        json.JSONWriteSeparator();
                        json.JSONWriteNameValueElement("Status", temp.DownloadStatus);
                        json.JSONWriteObjectEndElement();
                        if (i != 0)
                            json.JSONWriteSeparator();

                    }
                    json.JSONWriteArrayEndElement();
                }
            }
            json.JSONWriteObjectEndElement();
            json.JSONWriteObjectEndElement();

            return json.JSONString;
        }

        /// <summary>
        /// Matches an existing fetcher by exact culture string; at most one live entry per culture
        /// results, because an in-progress or successful match returns early.
        /// </summary>
        public void AddNewLanguageRequest(string LanguageCultureInfo)
        {
            LOG.Info("New Language Request: " + LanguageCultureInfo);
            lock (objLockLanguageResource)
            {
                for (int i = 0; i < LanguageResourceFetchers.Count; i++)
                {
                    GetLanguageResource temp = (GetLanguageResource)LanguageResourceFetchers[i];
                    if (temp.DownloadLanguageCulture.Equals(LanguageCultureInfo))
                    {
                        if (temp.DownloadComplete)
                        {
                            // A failed earlier attempt is dropped and the loop goes on; if no
                            // other entry matches, a fresh fetcher is created below.
                            if (!temp.DownloadSuccessful)
                            {
                                LOG.Info(LanguageCultureInfo + " Prev download failed; Adding a new request");
                                LanguageResourceFetchers.Remove(temp);
                                // Remove shifts later entries down one slot, so the index is
                                // stepped back to avoid skipping the next entry.
                                i--;
                                continue;
                            }
                            else
                            {
                                LOG.Info(LanguageCultureInfo + " Already downloaded! updaing db.xml");
                                // Moving the entry to the end marks this culture as the newest
                                // request before it is applied again.
                                LanguageResourceFetchers.Remove(temp);
                                LanguageResourceFetchers.Add(temp);
                                // Reapplies the already-downloaded pack and tells the user whether
                                // the update worked, with no new download.
                                if (LanguageSetting.LanguageOptions.UpdateDatabase(LanguageCultureInfo))
                                {
                                    LanguageSetting.LanguageOptions.refreshResource();
                                    SendMessage(LanguageCultureInfo, true);
                                }
                                else
                                    SendMessage(LanguageCultureInfo, false);
                                return;

                            }
                        }
                        else
                        {
                            // Only re-queues the running fetcher as newest; its own Alarm will
                            // trigger the apply and the popup later.
                            LOG.Info(LanguageCultureInfo + " Download in progress;");
                            LanguageResourceFetchers.Remove(temp);
                            LanguageResourceFetchers.Add(temp);

                            return;
                        }
                    }
                }
                GetLanguageResource lang = new GetLanguageResource();
                lang.SetLanguageForFetchingPack(LanguageCultureInfo);
                // The handler is attached before the thread starts, so a completion cannot be
                // missed.
                lang.Alarm += new GetLanguageResource.AlarmEventHandler(OnLangPackDownloadComplete);
                LanguageResourceFetchers.Add(lang);
                // The fetch runs inside SafeThread.WrapThread on a background thread, so it does
                // not keep the process alive at shutdown.
                SafeThread lp = new SafeThread("FetchLangPackThread", new ThreadStart(lang.FetchLanguagePack));
                Thread t = new Thread(new ThreadStart(lp.WrapThread));
                t.IsBackground = true;
                t.Name = "FetchLangPackThread";
                t.Start();
            }
            LOG.Info("Added Language Request " + LanguageCultureInfo);

        }

        /// <summary>
        /// Acts on the newest entry in the list, which may differ from the fetcher that raised the
        /// event.
        /// </summary>
        public void OnLangPackDownloadComplete(object sender, EventArgs e)
        {
            LOG.Info("Language Resource Pack download completed");
            int i;
            lock (objLockLanguageResource)
            {
                i = LanguageResourceFetchers.Count;
                if (i > 0)
                {
                    // A popup is sent only when the newest request has finished; if it is still
                    // running, no message is sent yet.
                    GetLanguageResource TempLang = (GetLanguageResource)LanguageResourceFetchers[i-1];
                    if (TempLang.DownloadComplete)
                    {
                        SendMessage(TempLang.DownloadLanguageCulture, TempLang.DownloadSuccessful);
                    }
                }
                // Scans back from the newest entry, skipping failed downloads and stopping at the
                // first one still running. For example, with [A ok, B failed], B is skipped and A
                // is applied.
                while(i > 0)
                {
                    GetLanguageResource temp = (GetLanguageResource)LanguageResourceFetchers[i-1];
                    if (temp.DownloadComplete)
                    {
                        if (temp.DownloadSuccessful)
                        {
                            // The pages come from the new language's folder from now on (its UI
                            // strings from the next start: Globalization.resources is loaded once)
                            if (LanguageSetting.LanguageOptions.UpdateDatabase(temp.DownloadLanguageCulture))
                                LanguageSetting.LanguageOptions.refreshResource();
                            // Only one pack is applied per callback, the newest successful one.
                            break;
                        }
                        i--;                                                
                    }
                    else
                        break;
                }
            }

        }

        /// <summary>
        /// Chooses the success popup ID with status "downloaded", or the failure ID with
        /// "DownloadFailed". The header comes from the resources in the current culture, and the
        /// language is shown by its display name.
        /// </summary>
        public void SendMessage(string LanguageCultureInfo,bool status)
        {
            
            MessageImpl MsgLangDownloadCompleted;
            if (status)
                {
                    MsgLangDownloadCompleted = new MessageImpl("Melsatia.GetLanguageResource", Convert.ToInt32(PredefinedMessages.INSTR_SHOW_TRAYPOPUP2));
                    MsgLangDownloadCompleted.State = new TrayMsgState(rm.GetString("LangDownloadHeader", Resource.Instance.CurrentCulture),
                                                                          LanguageList.getNameFromCultureInfo(LanguageCultureInfo),
                                                                          "downloaded");
                }
                else
                {
                    MsgLangDownloadCompleted = new MessageImpl("Melsatia.GetLanguageResource", Convert.ToInt32(PredefinedMessages.INSTR_SHOW_TRAYPOPUP3));
                    MsgLangDownloadCompleted.State = new TrayMsgState(rm.GetString("LangDownloadHeader", Resource.Instance.CurrentCulture),
                                                                          LanguageList.getNameFromCultureInfo(LanguageCultureInfo),
                                                                          "DownloadFailed");
                }

                MsgLangDownloadCompleted.Description = "Language downloaded";
                this.Send(MsgLangDownloadCompleted);
                return;

        }
        /// <summary>
        /// Shared by all instances but assigned in the constructor, so log calls made before
        /// Instance is first read would see null.
        /// </summary>
        private static log4net.ILog LOG = null;
    }
}
