/*
 * Base for the listener. It owns the socket, the queue of accepted sockets with its monitor, the
 * worker thread array and the run flag that Listen and the workers in the subclass share.
 * OnAcceptRequest turns each socket into a Connection, and Stop ends the loops and waits for
 * Listen to finish.
 */
using System;
using System.Net.Sockets;
using System.Collections;
using System.Threading;
using Melsatia.Store;
using Melsatia.PackageStore;
using Melsatia.Utilities;
using Melsatia.Users;
using Melsatia.StateMachine;
using Melsatia.Settings;

using log4net;

namespace Melsatia.WebServer
{
    /// <summary>
    /// Holder stored in a thread's "id" data slot by each worker.
    /// </summary>
    public class ThreadId {
        public int id;
    }

	public abstract class WebServer
    {
        public static readonly string MELSATIA_TOKEN = Utils.MELSATIA_TOKEN;
        private static readonly ILog LOG = LogManager.GetLogger(typeof(WebServer));

        public const int NUM_THREADS = 5;

        protected WebStatus webStatus = null;
        protected Mutex WebServerMutex = null; 

        protected Socket ss = null;
        protected Queue socketQueue = null;
        protected Thread[] ServiceThreads = null;
        protected object queueMonitor = null;

		/// <summary>
		/// Static and lock-guarded, so it applies to every server instance; when it is false,
		/// accepted connections are closed unserved.
		/// </summary>
		public static bool ServeRequests {
			set {
				lock (serveRequestLock) {
					serveRequests = value;
					try {
						LOG.Info("Serve Requests " + (value ? "ENABLED" : "DISABLED"));
					} catch { }
				}
			}
			get {
				bool ret;
				lock (serveRequestLock) {
					ret = serveRequests;
				}
				return ret;
			}
		}

		private static object serveRequestLock = new object();
		private static bool serveRequests = true;

		protected System.Threading.WaitCallback _onAcceptRequest = null;

		protected bool bRun = true;     // Thread condition

        public WebServer(WebStatus webStatus)
        {
			this.webStatus = webStatus;
			PackageStoreManager.Instance.Init();
            queueMonitor = new object();
            // 10 is only the initial capacity, and the queue grows as needed.
            socketQueue = new Queue(10);

            _onAcceptRequest = new WaitCallback(OnAcceptRequest);
            ServiceThreads = new Thread[NUM_THREADS];
        }

		public WebStatus WebStatus
		{
			get 
			{
				return webStatus;
			}
		}

        protected void OnAcceptRequest(object acceptedSocket)
        {
            try
            {
                Socket s = (Socket)acceptedSocket;
                Connection connection = new Connection(this, s);
                connection.ProcessRequest();
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed so the worker thread keeps running.
                LOG.Error("Error Accepting connection ", ex);
            }
        }
		
		public abstract void Listen();
        
        public void Stop() {
            // Order matters. Clearing bRun comes first, then all waiting workers are woken, then
            // the socket is closed to break the Accept in Listen, so the mutex wait below can
            // return once Listen releases the mutex.
            bRun = false;
            try {
                lock (queueMonitor) {
                    Monitor.PulseAll(queueMonitor);
                }
                if (ss != null)
                    ss.Close();
            } catch (Exception ex) {
                LOG.Error("Exception occured while closing socket : ", ex);
                webStatus.ThrowException(new ExceptionInfo(ex, false, ExceptionSeverity.SEVERITY_LOW,""));
            }
            WebServerMutex.WaitOne();
            WebServerMutex.ReleaseMutex();
        }

        public abstract Package [] GetIndexPaths();
	}
}
