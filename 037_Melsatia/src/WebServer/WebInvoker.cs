/*
 * Starts and stops the web server off the caller's thread and relays its status to subscribers.
 * StartWebServer and StopWebServer record the command and run HandleCommand asynchronously. Under
 * commandLock, HandleCommand either creates a ClientWebServer and runs Listen on its own thread,
 * or stops the running server. The server reports back through SetWebStatus and ThrowException,
 * which raise CalroNixEvent and CalroNixErrorEvent with the info passed as sender.
 */
using System;
using System.Threading;
using Melsatia.StateMachine;
using Melsatia.Utilities;

namespace Melsatia.WebServer {
	public class WebInvoker : WebStatus {
        public void SetWebStatus(WebStatusEnum ws, string message) {
			WebStatusInfo wsi;
			wsi.ws = ws;
			wsi.message = message;
			if (CalroNixEvent != null) {
				CalroNixEvent(wsi, EventArgs.Empty);
			}
		}
        public void ThrowException(ExceptionInfo ei) {
			if (CalroNixErrorEvent != null) {
				CalroNixErrorEvent(ei, EventArgs.Empty);
			}
		}

        public enum WebServerCommand { WCMD_START, WCMD_STOP, WCMD_QUIT };

        private Thread WebServerThread = null;
        private WebServer webServer = null;
        private readonly object commandLock = new object();
        private volatile WebServerCommand lastCommand;

        private delegate void delHandleCommand(object o, System.EventArgs e);
		public delegate void CalroNixStatus(object o, EventArgs e);
		public event WebInvoker.CalroNixStatus CalroNixEvent;
		public event WebInvoker.CalroNixStatus CalroNixErrorEvent;

        private void InvokeCommand(WebServerCommand wcmd) {
			// HandleCommand reads this field rather than its argument. When commands are issued in
			// quick succession, each queued handler acts on the latest one.
			lastCommand = wcmd;
			delHandleCommand hcmd = new delHandleCommand(HandleCommand);
			hcmd.BeginInvoke(wcmd, EventArgs.Empty, null, null);
		}

        private void HandleCommand(object o, EventArgs e) {
			lock (commandLock)
			switch (lastCommand) {
				case WebServerCommand.WCMD_START: {
					// START is ignored while a server exists.
					if (webServer == null) {
						webServer = new ClientWebServer(this);
						SafeThread safeThr = new SafeThread("ServerListenThread",
							new ThreadStart(webServer.Listen));
						WebServerThread = new Thread(new ThreadStart(safeThr.WrapThread));
						WebServerThread.Name = "ServerListenThread";
						WebServerThread.Start();
					}
					break;
				}

				case WebServerCommand.WCMD_STOP: {
					if (webServer != null) {
						// Stop blocks until Listen ends; clearing the field lets a later START
						// build a new server.
						webServer.Stop();
						webServer = null;
					}
					break;
				}
                
				case WebServerCommand.WCMD_QUIT: {
					if (webServer != null) {
						webServer.Stop();
						webServer = null;
					}
					break;
				}

				default: {
					break;
				}
			}
		}

        public void StartWebServer() {
			InvokeCommand(WebServerCommand.WCMD_START);
		}

        public void StopWebServer() {
			InvokeCommand(WebServerCommand.WCMD_STOP);
		}
	}
}
