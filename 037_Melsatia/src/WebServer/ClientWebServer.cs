using System;
using System.IO;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using System.Reflection;

using log4net;

using Melsatia.StateMachine;
using SylaRio;
using Melsatia.Settings;
using Melsatia.UpdateService;
using Melsatia.Users;
using Melsatia.Store;
using Melsatia.Utilities;

namespace Melsatia.WebServer
{
    public class ClientWebServer : WebServer
    {
        private static readonly ILog LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            
        /// <summary>
        /// Counts AcceptSocket calls on this instance, under threadNumLock, and is never reset.
        /// When Listen rebinds after an error and starts threads again, the new threads get ids of
        /// 5 and up and return at once.
        /// </summary>
        private int threadNum;
        private object threadNumLock;
        bool running;

        public ClientWebServer(WebStatus webStatus)
            : base(webStatus)
        {
            threadNum = 0;
            threadNumLock = new object();
        }

        public override void Listen() 
        {
            running = false;
            // Created owned by the listening thread, so Stop blocks on it until the ReleaseMutex
            // at the end of this method.
            WebServerMutex = new Mutex(true);
            string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location.ToString());
            
            // Loops only to retry after an unexpected exception; socket errors and disposal set
            // running to true and end the loop.
            while (!running) 
            {
                IPAddress ipAddress = IPAddress.Parse("127.0.0.1");
                IPEndPoint ep = new IPEndPoint(ipAddress, MelsatiaSettings.Instance.Port);
                try 
                {
                    ss = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    ss.Bind(ep);
                    ss.Listen(20);
                    webStatus.SetWebStatus(WebStatusEnum.WS_RUNNING, "Running");

                    //start service threads.
                    for (int i = 0; i < NUM_THREADS; i++) {
						SafeThread safeThr = new SafeThread("ServerAcceptSockThread",
							new ThreadStart(AcceptSocket));
                        ServiceThreads[i] = new Thread(new ThreadStart(safeThr.WrapThread));
                        ServiceThreads[i].Name = "ServerAcceptSockThread";
                        ServiceThreads[i].Start();
                    }

                    while (bRun) {
                        Socket acceptedSocket = ss.Accept();
                        // With ServeRequests off, connections are still accepted but are closed at
                        // once instead of being queued.
                        if (!ServeRequests) {
							try {
								acceptedSocket.Close();
								LOG.Info("Serve Requests disabled. DROPPING connection.");
							} catch { }
							continue;
						}
                        lock (socketQueue) {
                            socketQueue.Enqueue(acceptedSocket);
                        }
                        // Pulse wakes one worker that is waiting in AcceptSocket.
                        lock (queueMonitor) {
                            Monitor.Pulse(queueMonitor);
                        }
                    }
				} 
                catch (SocketException se) {
					int err = se.ErrorCode;
                    // Any error code other than 10004 is reported as port not available; both
                    // cases end the loop.
                    if (err != 10004) {
						webStatus.SetWebStatus(WebStatusEnum.WS_PORTNOTAVAIL, "Port not available");
                    }
					running = true;
                } 
                catch (System.ObjectDisposedException) {
                    running = true;
                } 
                catch (Exception ex) {
                    LOG.Error("Exception occured while listning : ", ex);
                    webStatus.ThrowException(new ExceptionInfo(ex, true, ExceptionSeverity.SEVERITY_HIGH,""));
                }
            }
            webStatus.SetWebStatus(WebStatusEnum.WS_STOPPED, "Stopped");
            WebServerMutex.ReleaseMutex();
        }

        private void AcceptSocket() 
        {
            ThreadId thrID = new ThreadId();
            lock (threadNumLock) {
                thrID.id = threadNum++;
            }
            if (thrID.id >= 5) return; //Only max 5 Acceptors allowed
            
            Thread.SetData(Thread.GetNamedDataSlot("id"), thrID);

            object acceptedSocket = null;
            while (bRun) {
                acceptedSocket = null;
                // With an empty queue the worker waits for a pulse from Listen or for the PulseAll
                // in Stop. After waking, the queue can still be empty because another worker took
                // the socket or the server is stopping, so the null check and the bRun test decide
                // what happens next.
                lock (queueMonitor) {
                    if (socketQueue.Count == 0)
                        Monitor.Wait(queueMonitor);
                    lock (socketQueue) {
                        if (socketQueue.Count > 0) {
                            acceptedSocket = (object)socketQueue.Dequeue();
                        }
                    }
                }
                if (acceptedSocket != null) {
					OnAcceptRequest(acceptedSocket);
                }
            }
        }

        public override Package[] GetIndexPaths()
        {
            User user = null;

            // Returns null when there is no active user, otherwise that user's packages.
            user = UserProfileManager.Instance.ActiveUser;

            if (user == null)
                return null;

            return user.Packages;

        }
    }
}
