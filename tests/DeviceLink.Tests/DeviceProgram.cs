using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Tests.Shared;

namespace DeviceLink.Tests
{
	/// <summary>
	/// The device program on this machine: a temp device folder holding a copy of the built
	/// Program Files/CalroNix with its own Config.xml (free web port, the desktop's discovery port,
	/// the discovery request sent to this machine), its id and its key for the desktop, and a
	/// storage card with an empty store and a usage log.
	/// </summary>
	public class DeviceProgram : IDisposable
	{
		public readonly string Root = Path.Combine(Path.GetTempPath(), "devicelink-" + Guid.NewGuid().ToString("N"));
		public readonly string Id = Guid.NewGuid().ToString();
		public readonly string StoreId = Guid.NewGuid().ToString();
		public readonly int Port = TestSetup.FreePort();
		public string CalroNix { get { return Path.Combine(Root, "Program Files", "CalroNix"); } }
		public string Card { get { return Path.Combine(Root, "Storage Cards", "SD Card"); } }
		public string Log { get { return Path.Combine(Card, "MelsatiaStore", "DeviceLog", "DeviceLogRead.txt"); } }
		private Process program;

		public DeviceProgram(int discoveryPort, string desktopId, string key)
		{
			string dir = Path.GetDirectoryName(typeof(DeviceProgram).Assembly.Location);
			while (!File.Exists(Path.Combine(dir, "Melsatia.sln")))
				dir = Path.GetDirectoryName(dir);
			Directory.CreateDirectory(Path.Combine(Root, "Program Files"));
			Process.Start("cp", "-r \"" + Path.Combine(dir, "build", "DeviceCalroNix", "bin", "Debug", "Program Files", "CalroNix") + "\" \"" + CalroNix + "\"").WaitForExit();
			string config = File.ReadAllText(Path.Combine(CalroNix, "Config.xml"));
			File.WriteAllText(Path.Combine(CalroNix, "Config.xml"), config.Replace("\"9768\"", "\"" + Port + "\"")
				.Replace("\"20500\"", "\"" + discoveryPort + "\""));
			File.WriteAllText(Path.Combine(CalroNix, "ownid.txt"), Id + "\n");
			File.WriteAllText(Path.Combine(CalroNix, "keys.txt"), desktopId + "\n" + key + "\n");
			string store = Path.Combine(Card, "MelsatiaStore");
			Directory.CreateDirectory(Path.Combine(store, "DeviceLog"));
			File.WriteAllText(Path.Combine(store, "Store.xml"), "<?xml version=\"1.0\" standalone=\"yes\"?><DataStore><store userid=\""
				+ Guid.NewGuid() + "\"><name>SD Card</name><rootpath>MelsatiaStore</rootpath><id>" + StoreId + "</id></store></DataStore>");
			File.WriteAllText(Log, "search|ocean tides\n");
		}

		/// <summary>Starts DeviceCalroNix.exe in its folder (it reads keys.txt there).</summary>
		public void Start()
		{
			program = Process.Start(Mono("DeviceCalroNix.exe"));
		}

		private ProcessStartInfo Mono(string exe)
		{
			ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(CalroNix, exe) + "\"");
			psi.UseShellExecute = false;
			psi.WorkingDirectory = CalroNix;
			psi.EnvironmentVariables["MONO_IOMAP"] = "all";
			// The device's registry is its own, in its folder.
			psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Root, "Registry");
			return psi;
		}

		/// <summary>
		/// Runs DeviceMelsatiaStart.exe beside the program and gives the page it opens in the
		/// browser that DEVICE_BROWSER names (null when it opens none).
		/// </summary>
		public string StartProgramOpens()
		{
			string opened = Path.Combine(Root, "opened.txt");
			string browser = Path.Combine(Root, "browser.sh");
			File.WriteAllText(browser, "#!/bin/sh\necho \"$1\" > \"" + opened + "\"\n");
			Process.Start("chmod", "+x \"" + browser + "\"").WaitForExit();
			ProcessStartInfo psi = Mono("DeviceMelsatiaStart.exe");
			psi.EnvironmentVariables["DEVICE_BROWSER"] = browser;
			Process.Start(psi).WaitForExit(20000);
			return WaitUntil(() => File.Exists(opened), 100) ? File.ReadAllText(opened).Trim() : null;
		}

		public string Get(string route)
		{
			using (WebClient wc = new WebClient())
				return wc.DownloadString("http://127.0.0.1:" + Port + "/melsatia/e29f1fe6" + route);
		}

		public static bool WaitUntil(Func<bool> done, int tries = 600)
		{
			for (int i = 0; i < tries; i++)
			{
				if (done())
					return true;
				Thread.Sleep(100);
			}
			return false;
		}

		public void Dispose()
		{
			try { Get("/shutdown"); } catch (WebException) { }
			if (program != null && !program.WaitForExit(10000))
				program.Kill();
			try { Directory.Delete(Root, true); } catch (IOException) { }
		}
	}
}
