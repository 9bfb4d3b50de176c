/*
 * Acts as one shared service that announces which message types it handles and forwards messages
 * to ServiceController. Callers reach it through Instance, which creates it once under a lock.
 * Initialize must run before ExportedMessages returns anything, because it fills the static list
 * with one prototype per message type. Send stamps each message with the handler name and passes
 * it on; PageMsg and TopicResultMsg call it while they are being constructed. Incoming messages
 * are accepted and ignored.
 */
using System;
using System.Collections;
using Melsatia;
using SylaRio;
using Melsatia.Utilities;
namespace SylaRio
{
	public class MiscEventTracker : IService, IMessageService
	{
		private static MiscEventTracker eventTracker = null;
		private static object obj = new object();
	    /// <summary>
	    /// Static, so one list is shared across the process; it stays null until Initialize runs.
	    /// </summary>
	    private static ArrayList exportedMessages = null;
        private bool isInitialized = false;

        protected MiscEventTracker()
		{

		}

        public void Initialize()
        {
            try
            {
                // Stops repeated calls from refilling the list. If a constructor throws, the flag
                // stays false and the next call starts a fresh list.
                if (!isInitialized)
                {
                    exportedMessages = new ArrayList();
                    MelsatiaStartMsg melsatiaLaunch = new MelsatiaStartMsg("MiscTrackingHandler");
                    exportedMessages.Add(melsatiaLaunch);                    
                    // Built empty and given its originator afterwards, which leaves it in the same
                    // state as the other prototypes.
                    MelsatiaStopMsg start = new MelsatiaStopMsg();
                    start.Originator = "MiscTrackingHandler";
                    exportedMessages.Add(start);
                    TabClickedMsg tc = new TabClickedMsg("MiscTrackingHandler");
                    exportedMessages.Add(tc);
                    QueryMsg q = new QueryMsg("MiscTrackingHandler");
                    exportedMessages.Add(q);
                    PageMsg p = new PageMsg("MiscTrackingHandler");
                    exportedMessages.Add(p);
                    RewriteMsg r = new RewriteMsg("MiscTrackingHandler");
                    exportedMessages.Add(r);
                    EditorPickMsg e = new EditorPickMsg("MiscTrackingHandler");
                    exportedMessages.Add(e);
                    TopicMsg t = new TopicMsg("MiscTrackingHandler");
                    exportedMessages.Add(t);
                    TopicResultMsg tr = new TopicResultMsg("MiscTrackingHandler");
                    exportedMessages.Add(tr);

                    isInitialized = true;
                }
        	}    
            catch(Exception)
            {
            }
        }

        #region IService Members

        public static MiscEventTracker Instance
		{
			get
			{
				// The lock covers both the null check and the creation, so concurrent first calls
				// still produce one instance.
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

		public bool Start()
		{
            return true;
        }

		public bool Stop()
        {
                return true;
            
        }

		public IMessageService MessageCommunicator
		{
					get	{ return this; }
		}

		public IService ParentService
		{
			get	{ return this; }
		}

		public IMessage[] ExportedMessages
		{
			get
			{
				try
				{
				// Before Initialize the list is null; the resulting exception is caught and null
				// is returned, the same as for an empty list.
				if(exportedMessages.Count >0)
				{
					IMessage[] ret = (IMessage[])exportedMessages.ToArray(typeof(IMessage));
						return ret;
				}
				else
				{
					return null;
				}
				}
                catch (Exception)
                {
                    return null;
                }
            }
		}

		#endregion

		#region IMessageService Members

		public bool Receive(IMessage message)
		{

			return true;
		}

		public bool Send(IMessage message)
		{
			try
			{
				// Overwrites any originator the caller set, so every forwarded message names this
				// handler.
				message.Originator = "MiscTrackingHandler";
                return ServiceController.Instance.Send(message);
			}
			catch
			{
				return false;
			}
		}

		#endregion




	}
}
