/*
 * Serves the web front end on the loopback address and keeps its data current. Listen loads the
 * mobile HTML templates, registers for card notifications and starts three worker threads and a
 * reload listener. It then accepts connections into socketQueue and pulses queueMonitor so a
 * worker dequeues each one and passes it to OnAcceptRequest. Card notifications and the named
 * "Melsatia_Reload" event both lead to Cleanup, which clears caches and refreshes the stores under
 * _cleanupMutex. When listening ends, Listen signals the reload event so the listener wakes and
 * sees bRun.
 */
using Melsatia.Store;
using Melsatia.Utilities;
using Melsatia.Globalization;
using Melsatia;
using System.Runtime.InteropServices;
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Reflection;
using System.IO;
using System.Windows.Forms;
using OpenNETCF.Net;
using OpenNETCF.Win32;
using log4net;
using Melsatia.Settings;
using Melsatia.WebServer;
using AccessLucene;

namespace Melsatia.WebServer
{
	/// <summary>
	/// WebServer
	/// </summary>
	public class DeviceWebServer : WebServer
	{
		private static readonly ILog LOG = LogManager.GetLogger(typeof(DeviceWebServer));

		/// <summary>
		/// Static so that every caller of Cleanup, whether from card notifications or the reload
		/// listener, runs its refresh steps one at a time.
		/// </summary>
		public static Mutex _cleanupMutex = new Mutex();

		private Thread CleanupListenerThread;

		[DllImport("CoreDLL.dll", EntryPoint="CreateMutexW", SetLastError=true)]
		static extern IntPtr CreateMutex(IntPtr attributes, bool initialOwner, string MutexnName);

		/// <summary>
		/// Handle to the named mutex "Melsatia_Mutex", opened by ClaenupListener and closed in its
		/// finally block; it stays IntPtr.Zero if creation throws.
		/// </summary>
		private IntPtr reloadMutex = IntPtr.Zero;

		Resource rm = Resource.Instance.GetResource();

		/// <summary>
		/// Hands each AcceptSocket thread an id of 0, 1, 2 and so on; it is read and incremented
		/// only under threadNumLock.
		/// </summary>
		private int threadNum;
		private Object threadNumLock;

		public DeviceWebServer(WebStatus webStatus) : base(webStatus)
		{
			threadNum = 0;
			threadNumLock = new Object();
		}


		/// <summary>
		/// Listen
		/// </summary>
		public override void Listen()
		{
			bool exit = false;
			
			// Created owned by the thread that runs Listen and released only at its end, so it is
			// held for the whole life of the server.
			WebServerMutex = new Mutex(true);
		
			string dllpath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase);

			try
			{
				SearchResultHtml.ReadFile(MelsatiaSettings.Instance.WebRoot + "searchresult_mobile.html");
				AllWebPacksHtml.ReadFile(MelsatiaSettings.Instance.WebRoot + "allWebPacks_mobile.html");
				AllWebSitesHtml.ReadFile(MelsatiaSettings.Instance.WebRoot + "allWebSites_mobile.html");
				AllTagsHtml.ReadFile(MelsatiaSettings.Instance.WebRoot + "alltags_mobile.html");
				MainpageHtml.ReadFile(MelsatiaSettings.Instance.WebRoot + "main_mobile.html");
				BrowseUIHtml.ReadFile(MelsatiaSettings.Instance.WebRoot + "browseui_mobile.html");
				SearchHtml.ReadFile(MelsatiaSettings.Instance.WebRoot + "search_mobile.html");
			}
			catch (System.IO.IOException ioe)
			{
				webStatus.ThrowException(new ExceptionInfo(ioe, true, ExceptionSeverity.SEVERITY_HIGH, "HTML File Read Error"));
			}

			Utilities.CardNotification.Start(new EventHandler(CardNotificationHandler));


			// Three workers, matching the id limit in AcceptSocket, which returns at once for any
			// id of 3 or more.
			for ( int i = 0 ; i < 3 ; i ++ )
			{
				ServiceThreads[i] = new Thread(new ThreadStart(AcceptSocket));
				ServiceThreads[i].Start();
			}

			CleanupListenerThread = new Thread(new ThreadStart(ClaenupListener));
			CleanupListenerThread.Start();

			// Normally one pass: every catch below sets exit, so a failed bind or a stopped socket
			// ends listening rather than retrying.
			while ( !exit )
			{
				// Bound to loopback only, so just clients on the same device can connect.
				IPAddress localAddr = IPAddress.Parse("127.0.0.1");

				IPEndPoint localEndPoint = new IPEndPoint(localAddr, MelsatiaSettings.Instance.Port);
				
				try
				{
					//Create the listening socket
					ss = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);


					//Bind the the port
					ss.Bind(localEndPoint);
					ss.Listen(20);

					webStatus.SetWebStatus(WebStatusEnum.WS_RUNNING, "Running");

					while ( bRun )
					{					
						System.Net.Sockets.Socket s = ss.Accept();
						// The socket is queued under its own lock before the pulse. A worker
						// checks Count before it waits, so a pulse that arrives while no worker is
						// waiting loses no connection.
						lock(socketQueue)
						{
							socketQueue.Enqueue(s);
						}

						queueMonitor.Enter();
						queueMonitor.Pulse();
						queueMonitor.Exit(); 
					}
				}
				catch (System.Net.Sockets.SocketException sockExp)
				{
					// 10004 : this is used to signal that it's time to exit the ss.Accept() loop ( see Stop method )
					if ( sockExp.ErrorCode != 10004 )
					{
						webStatus.SetWebStatus(WebStatusEnum.WS_PORTNOTAVAIL, "Port not available");
					}
					// Any socket error ends the loop; only codes other than 10004 change the
					// status to port not available.
					exit = true;
				}
				catch(System.ObjectDisposedException)
				{
					exit = true;
				}
				catch (System.Exception exp)
				{
					LOG.Error("Exception occured while listning : ", exp); 
					webStatus.ThrowException(new ExceptionInfo(exp, true, ExceptionSeverity.SEVERITY_HIGH, ""));
					exit = true; 
					MessageBox.Show(rm.GetString("ErrorMessage", Resource.Instance.CurrentCulture), rm.GetString("ErrorTitle", Resource.Instance.CurrentCulture), MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1); 
				}
			}

			// Wakes ClaenupListener if it is blocked on the reload event, so it can see bRun and
			// return; the 500 ms sleep lets it wake before the handle is closed.
			IntPtr eventHandle = OpenNETCF.Win32.Core.CreateEvent(false, false, "Melsatia_Reload");
			if ( eventHandle != IntPtr.Zero )
			{
				OpenNETCF.Win32.Core.SetEvent(eventHandle);
				Thread.Sleep(500);
				OpenNETCF.Win32.Core.CloseHandle(eventHandle);
			}

			WebServerMutex.ReleaseMutex();
		}


		/// <summary>
		/// Called everytime a thread is created
		/// </summary>
		private void AcceptSocket()
		{
			// At most three threads ever serve the queue, because later calls get ids of 3 or more
			// and return before entering the loop.
			ThreadId thId = new ThreadId();

			//Increment thread numbers
			lock(threadNumLock)
			{
				thId.id = threadNum++;
			}

			if ( thId.id >= 3 )
				return;

			// Stores the id in the thread-local slot "id" for code that runs later on this thread.
			System.Threading.Thread.SetData(System.Threading.Thread.GetNamedDataSlot("id"), thId);

			System.Net.Sockets.Socket s = null;

			while ( bRun )
			{		
				s = null;
				queueMonitor.Enter();
				
				// After a wake the count is checked again under the lock, so a wake with an empty
				// queue leaves s null and the loop simply repeats.
				if( socketQueue.Count == 0 )
					queueMonitor.Wait();

				lock(socketQueue)
				{
					if ( socketQueue.Count > 0 )
						s = (Socket) socketQueue.Dequeue();
				}
				queueMonitor.Exit();

				//Handles the request
				if ( s != null)
					OnAcceptRequest(s);
			}
		}

		/// <summary>
		/// Waits on the named reload event and runs Cleanup each time it fires, holding the named
		/// mutex while it waits and while the work runs. It returns quietly if the event cannot be
		/// created.
		/// </summary>
		private void ClaenupListener()
		{
			IntPtr eventHandle = IntPtr.Zero;
			bool mutexAcquired = false;
			
			try
			{
				try
				{
					// A failure here is swallowed; reloadMutex then stays IntPtr.Zero and the loop
					// skips every mutex step.
					reloadMutex = CreateMutex(IntPtr.Zero, false, "Melsatia_Mutex");

					Marshal.GetLastWin32Error();
					mutexAcquired = false;
				}
				catch
				{
				}

				eventHandle = OpenNETCF.Win32.Core.CreateEvent(false, false, "Melsatia_Reload");
				if ( eventHandle == IntPtr.Zero )
					return;

			}
			catch (System.Exception)
			{
				if ( eventHandle != IntPtr.Zero )
					OpenNETCF.Win32.Core.CloseHandle(eventHandle);

				return;
			}

			try
			{
				while( bRun )
				{
					// Retakes the named mutex before each wait, and releases it after Cleanup, so
					// another holder of the same name can take it between rounds.
					if( !mutexAcquired )
					{
						if( reloadMutex != IntPtr.Zero )
						{
							OpenNETCF.Win32.Core.WaitForSingleObject(reloadMutex, 0x7FFFFFFF);
							mutexAcquired = true;
						}
					}

					OpenNETCF.Win32.Core.WaitForSingleObject( eventHandle, 0x7FFFFFFF );

					// Checked right after the wake, so the final SetEvent in Listen ends the loop
					// instead of running another cleanup.
					if( !bRun )
						return;

					try
					{
						// Failures are swallowed so that one bad reload does not stop the
						// listener.
						Cleanup();
					}
					catch
					{
					}

					if( reloadMutex != IntPtr.Zero )
					{
						OpenNETCF.Win32.Core.ReleaseMutex(reloadMutex);
						mutexAcquired = false;
					}

					Thread.Sleep(500);
				}
				
			}
			catch (System.Exception)
			{
			}
			finally
			{
				if( reloadMutex != IntPtr.Zero )
					OpenNETCF.Win32.Core.CloseHandle(reloadMutex);

				if ( eventHandle != IntPtr.Zero )
					OpenNETCF.Win32.Core.CloseHandle(eventHandle);
			}

		}





		public override Package[] GetIndexPaths()
		{
			return DeviceStoreManager.Instance.GetIndexPaths();
		}

		/// <summary>
		/// Each refresh step has its own try, so a failure sets ret to false but the later steps
		/// still run. The method returns true only if every step succeeds.
		/// </summary>
		public static bool Cleanup()
		{
			RegistryKey rk = null;
			try
			{
				// If the key is missing, rk is null, GetValue throws and the catch block handles
				// it; any key that was opened is closed on both paths.
				rk = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Melsatia");
				rk.GetValue("reloaddata");
				rk.Close();
				rk.Dispose();
				rk = null;
			}
			catch 
			{
				if (rk != null)
				{
					rk.Close();
					rk.Dispose();
					rk = null;
				}
				
			}

			bool ret = true;

			_cleanupMutex.WaitOne();

			BrowseUICache.Instance.ClearBrowseUICache(null);

			try
			{
				DeviceStoreManager.Instance.Refresh();
			}
			catch (Exception)
			{
				ret = false;
			}

			SubscriptionBUI buiProcess = SubscriptionBUI.Instance;

			//delete Directory
			try
			{
				// The BUI directory is removed with its contents and recreated empty before the
				// searchers are reloaded.
				System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(buiProcess.getBUIDirName());
				if(di.Exists)
				{
					di.Delete(true);
				}
				di.Create();
			}
			catch (Exception)
			{
				ret = false;
			}

			try
			{
				buiProcess.ReloadSearchers();
			}
			catch (Exception)
			{
				ret = false;
			}

			try
			{
				PackageStoreManager.Instance.Refresh();
			}
			catch(Exception)
			{
				ret = false;
			}
			finally
			{
				_cleanupMutex.ReleaseMutex();
			}

			return ret;
		}

		/// <summary>
		/// Any device notification triggers a full Cleanup; exceptions, including a failed cast of
		/// e, are swallowed.
		/// </summary>
		private void CardNotificationHandler(Object sender, EventArgs e)
		{
			try
			{
				DeviceNotificationArgs noteArgs = (DeviceNotificationArgs) e;
				string deviceName = noteArgs.DeviceName;
				Cleanup();
			}
			catch
			{
			}
		}
	}
}
