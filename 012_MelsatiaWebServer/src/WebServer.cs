using System;
using System.Threading;
using System.Net.Sockets;
using System.Collections;
using Melsatia.Utilities;
using Melsatia.Settings;
using Melsatia.Store;

namespace Melsatia.WebServer
{
    /// <summary>
    /// This is the abstract class for web server. And it has an event evtMelsatiaInUse which
    /// informs that someof the connection is using it.
    /// </summary>
    public abstract class WebServer
    {
        /// <summary>
        /// The size of the ServiceThreads array.
        /// </summary>
        public const int NUM_THREADS = 3;

        public static readonly string MELSATIA_TOKEN = Utils.MELSATIA_TOKEN;
        private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof(WebServer));

        protected WebStatus webStatus;
        protected Mutex WebServerMutex;
        protected System.Threading.Thread[] ServiceThreads;
        protected OpenNETCF.Threading.MonitorEx queueMonitor;
        protected WaitCallback _onAcceptRequest;

        public static event MelsatiaInUse evtMelsatiaInUse;

        protected bool bRun = true;
        protected Socket ss = null;
        protected Queue socketQueue = null;
        /// <summary>
        /// This is the constructor of the web server.
        /// </summary>
        /// <param name="webStatus">WebStatus object</param>
        public WebServer(WebStatus webStatus)
        {
            this.webStatus = webStatus;
            this.queueMonitor = new OpenNETCF.Threading.MonitorEx();
            // 10 is only the initial capacity; the queue grows as needed.
            this.socketQueue = new Queue(10);
            this._onAcceptRequest = new System.Threading.WaitCallback(OnAcceptRequest);
            this.ServiceThreads = new System.Threading.Thread[NUM_THREADS];
        }
        /// <summary>
        /// This method listens to the connections.
        /// </summary>
        public abstract void Listen();


        /// <summary>
        /// Getter method for webStatus
        /// </summary>
        public WebStatus WebStatus
        {
            get { return webStatus; }
        }
        /// <summary>
        /// This thread handles the accepted requests.
        /// </summary>
        /// <remarks>Create a connection object and process the request on it and fire the 
        /// evtMelsatiaInuse event</remarks>
        /// <param name="acceptedSocket">incoming request</param>
        protected void OnAcceptRequest(object acceptedSocket)
        {
            try
            {
                Socket clientSocket = (Socket)acceptedSocket;
                Connection c = new Connection(this, clientSocket);
                c.ProcessRequest();

                // Let the Melsatia app know that we were using it so it can decide whether to stay alive
                if (evtMelsatiaInUse != null)
                    evtMelsatiaInUse();
            }
            catch (Exception e)
            {
                LOG.Error("Error Accepting connection ", e);
            }
        }
        /// <summary>
        /// This method returns the storepath of all the packages.
        /// </summary>
        /// <returns>all storepaths</returns>
        public abstract Melsatia.Store.Package[] GetIndexPaths();

        /// <summary>
        /// This method stops the web server.
        /// </summary>
        public void Stop()
        {
            // Clearing bRun before pulsing lets woken waiters see that the server is stopping.
            this.bRun = false;
            try
            {
                this.queueMonitor.Enter();
                this.queueMonitor.PulseAll();
                this.queueMonitor.Exit();
                if (this.ss != null)
                    this.ss.Close();
            }
            catch (Exception e)
            {
                LOG.Error("Exception occured while closing socket : ", e);
                this.webStatus.ThrowException(new ExceptionInfo(e, false, ExceptionSeverity.SEVERITY_LOW, ""));
            }

            // Wait until we have finished processing any packages
            WebServerMutex.WaitOne();
            WebServerMutex.ReleaseMutex();
        }
    }
}
