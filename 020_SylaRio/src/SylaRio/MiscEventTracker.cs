/*
 * A lazily created singleton service that advertises which message kinds its handler publishes and
 * forwards outgoing messages to the central router. Initialize fills a static list of empty
 * template messages, each with the originator MiscTrackingHandler. A subscriber passed with this
 * service to ServiceController.Subscribe is then registered for each template's type and
 * originator. Send stamps the same originator on each outgoing message, so its routing key matches
 * those subscriptions. Initialize has to run before ExportedMessages is read; Receive, Start and
 * Stop only return true.
 */
using System;
using log4net;
using System.Reflection;
using System.Collections;

namespace SylaRio
{
    public class MiscEventTracker : MelsaTia.Services.IService, MelsaTia.Services.IMessageService
    {
        private static readonly ILog LOG =
                    LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Created on the first read of Instance, under the lock on obj.
        /// </summary>
        private static MiscEventTracker eventTracker = null;
        private static object obj = new object();

        /// <summary>
        /// Stops a second Initialize call from rebuilding the template list.
        /// </summary>
        private bool isInitialized = false;

        private static System.Collections.ArrayList exportedMessages = null;


        protected MiscEventTracker()
        {
        }

        public void Initialize()
        {
            try
            {
                if (!this.isInitialized)
                {
                    // Each entry is a template: only its type and originator matter, since
                    // together they form the subscription key.
                    exportedMessages = new System.Collections.ArrayList();
                    MelsatiaStartMsg melsatiaStartMessage = new MelsatiaStartMsg("MiscTrackingHandler");
                    exportedMessages.Add(melsatiaStartMessage);

                    MelsatiaStopMsg melsatiaStopMessage = new MelsatiaStopMsg();
                    melsatiaStopMessage.Originator = "MiscTrackingHandler";
                    exportedMessages.Add(melsatiaStopMessage );

                    TabClickedMsg tabMessage = new TabClickedMsg("MiscTrackingHandler");
                    exportedMessages.Add(tabMessage);

                    QueryMsg query = new QueryMsg("MiscTrackingHandler");
                    exportedMessages.Add(query);

                    PageMsg page = new PageMsg("MiscTrackingHandler");
                    exportedMessages.Add(page);

                    RewriteMsg rewrite = new RewriteMsg("MiscTrackingHandler");
                    exportedMessages.Add(rewrite);

                    EditorPickMsg editorPicks = new EditorPickMsg("MiscTrackingHandler");
                    exportedMessages.Add(editorPicks);

                    TopicMsg topicMessage = new TopicMsg("MiscTrackingHandler");
                    exportedMessages.Add(topicMessage);
                    TopicResultMsg topicResultMessage = new TopicResultMsg("MiscTrackingHandler");
                    exportedMessages.Add(topicResultMessage);

                    DeviceStatusMsg devicestatusMessage = new DeviceStatusMsg("MiscTrackingHandler");
                    exportedMessages.Add(devicestatusMessage);
                    UpdateSettingsMsg updatesettingsMessage = new UpdateSettingsMsg("MiscTrackingHandler");
                    exportedMessages.Add(updatesettingsMessage);

                    SubsDeleteMsg subsdeleteMessage = new SubsDeleteMsg("MiscTrackingHandler");
                    exportedMessages.Add(subsdeleteMessage);

                    // Set only after every template is added, so an exception part way through
                    // leaves it false and a later call rebuilds the list from scratch.
                    this.isInitialized = true;

                }
            }
            catch (Exception ex)
            {
                LOG.Error(ex.Message);
            }

        }

        public static MiscEventTracker Instance
        {
            get
            {
                // The lock makes concurrent first calls share one instance.
                lock (obj)
                {
                    if (eventTracker == null)
                    {
                        eventTracker = new MiscEventTracker();
                    }
                }

                return eventTracker;
            }
        }

        #region IService Members

        public bool Start()
        {
            return true;
        }

        public bool Stop()
        {
            return true;
        }
        #endregion

        #region IService Members

        /// <summary>
        /// Returns itself, so the router's GetMessageService hands back this same object.
        /// </summary>
        public MelsaTia.Services.IMessageService MessageCommunicator
        {
            get
            {
                return this;
            }
        }

        #endregion

        #region IMessageService Members

        public MelsaTia.Services.IService ParentService
        {
            get
            {
                return this;
            }


        }

        public MelsaTia.Services.IMessage[] ExportedMessages
        {
            get
            {
                try
                {
                    // Before Initialize has run the list is still null, so this throws and the
                    // catch logs and returns null. An empty list also gives null.
                    if (exportedMessages.Count > 0)
                    {
                        MelsaTia.Services.IMessage[] messages = (MelsaTia.Services.IMessage[])exportedMessages.ToArray(typeof(MelsaTia.Services.IMessage));
                        return messages;
                    }
                    else
                    {

                        return null;
                    }

                }
                catch (Exception ex)
                {

                    LOG.Error(ex.Message);
                    return null;
                }

            }

        }

        public bool Receive(MelsaTia.Services.IMessage message)
        {
            return true;
        }

        public bool Send(MelsaTia.Services.IMessage message)
        {
            try
            {
                // Overwrites any originator the caller set, so subscribers registered through
                // ExportedMessages receive the message.
                message.Originator = "MiscTrackingHandler";
                // Returns the router's result, which is also true when nobody has subscribed.
                return SylaRio.ServiceController.Instance.Send(message);

            }
            catch (Exception ex)
            {

                LOG.Error(ex.Message);
                return false;
            }
        }

        #endregion
    }
}
