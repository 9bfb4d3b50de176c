using System;
using System.Threading;
using Melsatia.Settings;
using Melsatia.Store;
using Melsatia.Utilities;
using Melsatia.WebServer;
using Melsatia.WebServer.GPS;
using Melsatia.WebServer.Logger;
using Melsatia.WebServer.Requests.Handler;
using AccessGPS;
using OpenNETCF.ToolHelp;
using SylaRio;
using log4net;

namespace QuaraNix
{
	/// <summary>
	/// The device program (DeviceCalroNix.exe): starts the web server (which watches the cards and
	/// reloads on the Melsatia_Reload event), the GPS tracker with the settings' GPS values, the
	/// usage log and the link to the desktop (DesktopLink), and stays until /shutdown. A second start opens the search page of the running one.
	/// </summary>
	public class DeviceMelsatiaInfo : WebStatus
	{
		public static readonly string MELSATIA_TOKEN = WebServer.MELSATIA_TOKEN;
		private static readonly ILog LOG = LogManager.GetLogger(typeof(DeviceMelsatiaInfo));

		private DeviceWebServer server;
		private GPSTracker gpsTracker;
		private ManualResetEvent stopped = new ManualResetEvent(false);

		public static void Main(string[] args)
		{
			Utils.ConfigureLog4Net("DeviceCalroNix.log");
			if (OtherInstanceRunning())
			{
				new Melsatia.Util.ShellExec().Open("http://" + Utils.GetLocalhost() + ":" + MelsatiaSettings.Instance.Port + MELSATIA_TOKEN + "/search");
				return;
			}
			new DeviceMelsatiaInfo().Run();
		}

		private static bool OtherInstanceRunning()
		{
			int self = System.Diagnostics.Process.GetCurrentProcess().Id;
			foreach (ProcessEntry pe in ProcessEntry.GetProcesses())
			{
				if (pe.ProcessID != self && pe.ToString().ToLower().Equals(DeviceConstants.DeviceCalroNixExe.ToLower()))
					return true;
			}
			return false;
		}

		private void Run()
		{
			LanguageOptions.ReadLanguageSetting();
			EventLogger.Refresh();

			MiscTrackerEventService.Instance.RegisterService();
			UsageMonitor.Instance.Initialize();
			SendTrackerMessage(MiscMessageType.MelsatiaStartMsg, new MelsatiaStartMsgState(DateTime.UtcNow.Ticks.ToString(),
				Environment.OSVersion.ToString(), GC.GetTotalMemory(false).ToString()));

			StaticPageRH.shutDownEvent += new StaticPageRH.ShutDownEvent(OnShutDown);

			object[] gps = MelsatiaSettings.Instance.GetGpsSettings();
			if (gps != null)
			{
				try
				{
					gpsTracker = new GPSTracker(new GpsSettings(gps));
				}
				catch (Exception e)
				{
					LOG.Error("GPS not started", e);
				}
			}

			// as the simulator does at its start: no state left from an earlier run (browse UI folder,
			// searchers, package stores)
			DeviceWebServer.Cleanup();
			server = new DeviceWebServer(this);
			Thread listener = new Thread(new ThreadStart(server.Listen));
			listener.Start();
			DesktopLink.Instance.Start();

			stopped.WaitOne();

			DesktopLink.Instance.Stop();
			server.Stop();
			CardNotification.Stop();
			if (gpsTracker != null)
				gpsTracker.Dispose();
			SendTrackerMessage(MiscMessageType.MelsatiaStopMsg, new MelsatiaStopMsgState(DateTime.UtcNow.Ticks.ToString()));
			UsageMonitor.Instance.SaveAllLogs();
			EventLogger.CloseLog();
			listener.Join(5000);
			Environment.Exit(0);
		}

		private static void SendTrackerMessage(MiscMessageType type, IMessageState state)
		{
			MessageImpl message = new MessageImpl(ServiceIdInfo.TRACKER_MISCEVENT_SERVICE, (int)type);
			message.State = state;
			MiscTrackerEventService.Instance.Send(message);
		}

		// /shutdown has sent its page; the program stops (ops: asked by the desktop).
		private void OnShutDown(bool mesgFromDevMelsatiaInfo)
		{
			stopped.Set();
		}

		public void ThrowException(ExceptionInfo ei)
		{
			LOG.Error(ei.message, ei.e);
		}

		public void SetWebStatus(WebStatusEnum ws, string message)
		{
			LOG.Info("Web server: " + ws + " " + message);
			if (ws == WebStatusEnum.WS_PORTNOTAVAIL)
				stopped.Set();
		}
	}
}
