using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Tests.Shared;
using Xunit;

namespace MelsatiaClient.Tests
{
	public class DeviceTests
	{
		private static string Page(int port, string route)
		{
			try
			{
				using (WebClient web = new WebClient())
					return web.DownloadString("http://127.0.0.1:" + port + "/melsatia/e29f1fe6" + route);
			}
			catch (WebException)
			{
				return null;
			}
		}

		// C18: a cradled device (the RAPI stand-in's folder) without Melsatia makes the status window
		// offer the install; /installmelsatia copies the device program the client ships onto it,
		// registers it and starts it from the device's Program Files/CalroNix, where it serves its
		// page; the status window's uninstall (keeping the user's data) takes it away again.
		[Fact]
		public void TheClientInstallsTheDeviceProgramOnACradledDeviceAndUninstallsIt()
		{
			string device = Path.Combine(Path.GetTempPath(), "rapi-" + Guid.NewGuid().ToString("N"));
			Environment.SetEnvironmentVariable("OPENNETCF_RAPI_ROOT", device);
			Directory.CreateDirectory(device);
			try
			{
				using (Client client = new Client())
				{
					// The device program's own ports, in the copy the client installs
					int port = TestSetup.FreePort();
					TestSetup.Configure(Path.Combine(client.Root, "install/DeviceInstaller/PocketPCSDK2003/arm/CalroNix/Config.xml"), "serverport", port.ToString(),
						"devicediscoveryport", TestSetup.FreePort(SocketType.Dgram, ProtocolType.Udp).ToString());
					Assert.True(Client.Until(() => client.Ask("forms").Contains("[Install melsatia]"), 30), client.Ask("forms"));

					client.Get("/installmelsatia");
					string installed = Path.Combine(device, "Program Files/CalroNix");
					Assert.True(Client.Until(() => (Page(port, "/mainpage") ?? "").Length > 0, 90), client.Ask("forms"));
					Assert.True(File.Exists(Path.Combine(installed, "DeviceCalroNix.exe")));
					Assert.True(File.Exists(Path.Combine(device, "Windows/Start Menu/Programs/Melsatia.lnk")));
					Page(port, "/shutdown");

					Assert.True(Client.Until(() => client.Ask("click Un install") == "clicked", 30), client.Ask("forms"));
					Assert.True(Client.Until(() => client.Ask("click No") == "clicked", 10));
					Assert.True(Client.Until(() => !Directory.Exists(installed), 30));
					Assert.False(File.Exists(Path.Combine(device, "Windows/Start Menu/Programs/Melsatia.lnk")));
					Assert.True(Client.Until(() => client.Ask("forms").Contains("[Install melsatia]"), 30), client.Ask("forms"));
				}
			}
			finally
			{
				Environment.SetEnvironmentVariable("OPENNETCF_RAPI_ROOT", null);
				try { Directory.Delete(device, true); } catch (IOException) { }
			}
		}
	}
}
