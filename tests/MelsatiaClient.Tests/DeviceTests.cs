using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using DeviceLink.Tests;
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

		// A cradled device (the RAPI stand-in's folder) without Melsatia makes the status window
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
					TestSetup.Configure(Path.Combine(client.Root, "Melsatia/DeviceInstaller/PocketPCSDK2003/arm/CalroNix/Config.xml"), "serverport", port.ToString(),
						"devicediscoveryport", TestSetup.FreePort(SocketType.Dgram, ProtocolType.Udp).ToString());
					Assert.True(Client.Until(() => client.Ask("forms").Contains("[Install Melsatia on the device]"), 30), client.Ask("forms"));

					client.Get("/installmelsatia");
					string installed = Path.Combine(device, "Program Files/CalroNix");
					Assert.True(Client.Until(() => (Page(port, "/mainpage") ?? "").Length > 0, 90), client.Ask("forms"));
					Assert.True(File.Exists(Path.Combine(installed, "DeviceCalroNix.exe")));
					Assert.True(File.Exists(Path.Combine(device, "Windows/Start Menu/Programs/Melsatia.lnk")));
					Page(port, "/shutdown");
					// the device keeps a program's file until the program has ended
					Assert.True(Client.Until(() => !Running(installed), 30));

					Assert.True(Client.Until(() => client.Ask("click Uninstall") == "clicked", 30), client.Ask("forms"));
					Assert.True(Client.Until(() => client.Ask("click No") == "clicked", 10));
					Assert.True(Client.Until(() => !Directory.Exists(installed), 30));
					Assert.False(File.Exists(Path.Combine(device, "Windows/Start Menu/Programs/Melsatia.lnk")));
					Assert.True(Client.Until(() => client.Ask("forms").Contains("[Install Melsatia on the device]"), 30), client.Ask("forms"));
				}
			}
			finally
			{
				Environment.SetEnvironmentVariable("OPENNETCF_RAPI_ROOT", null);
				try { Directory.Delete(device, true); } catch (IOException) { }
			}
		}

		private static bool Running(string folder)
		{
			Process pgrep = Process.Start("pgrep", "-f \"" + folder + "\"");
			pgrep.WaitForExit();
			return pgrep.ExitCode == 0;
		}

		// A card of a linked device that has no store yet is listed under its name; a pack the
		// client has, added to it from the client, makes the card's store on the card and is synced
		// there, where the device's search finds its pages; so is the crawled site the pack was made from.
		[Fact]
		public void APackAddedToAFreshCardOfALinkedDeviceGetsTheCardItsStoreAndIsSynced()
		{
			using (Client client = new Client())
			{
				// A pack of the update server: a site the client crawls, packed
				client.Get("/showstatus");
				Assert.Contains("1 web site added", client.AddSite("Harbour", client.Server.ServiceUrl.Replace("/service", "/files/site/index.html")));
				Assert.True(Client.Until(() => client.Ask("forms").Contains("[Harbour is up to date.]"), 60), client.Ask("forms"));
				string package = Directory.GetDirectories(Path.Combine(client.Root, "data/Melsatia/Packages"))[0], served = client.Server.Folder;
				Directory.CreateDirectory(Path.Combine(served, "packs"));
				Process.Start("tar", "-czf " + Path.Combine(served, "packs/harbour_package.tar.gz") + " -C " + package + " PackageStore Index").WaitForExit();
				File.WriteAllText(Path.Combine(served, "catalog.xml"), "<catalog><subscription id='pack-harbour' title='Harbour Pack' categories='7:Harbour' language='en' updatefreq='24'>"
					+ "<pack id='harbour-1' created='" + DateTime.Now.AddDays(-1).Ticks + "' file='packs/harbour_package.tar.gz'/></subscription></catalog>");
				Assert.Contains("1 web pack added", client.Post("/savemysubs?request=add", "XMLData=<XmlData><Response><Subscriptions><Subscription>"
					+ "<Subscription-id>pack-harbour</Subscription-id><Name>Harbour Pack</Name><Updateserver-uri>" + client.Server.ServiceUrl
					+ "</Updateserver-uri><Categories>7:Harbour</Categories></Subscription></Subscriptions></Response></XmlData>"));
				Assert.True(Client.Until(() => client.Ask("forms").Contains("[Harbour Pack has been updated.]"), 60), client.Ask("forms"));

				XmlDocument config = new XmlDocument();
				config.Load(Path.Combine(client.Root, "Melsatia/Config.xml"));
				int discovery = int.Parse(((XmlElement)config.SelectSingleNode("//add[@key='devicediscoveryport']")).GetAttribute("value"));
				using (DeviceProgram program = new DeviceProgram(discovery, Environment.MachineName, "s3cret"))
				{
					Directory.Delete(Path.Combine(program.Card, "MelsatiaStore"), true);
					File.WriteAllText(Path.Combine(client.Root, "Melsatia/keys.txt"), program.Id + "\ns3cret\n");
					program.Start();
					Assert.True(Client.Until(() => (client.Get("/xml?request=leftmenu") ?? "").Contains("<ID>SD Card</ID>"), 60), client.Get("/xml?request=leftmenu"));

					string reply = client.Post("/savemysubs?request=add", "XMLData=<XmlData><StoreID>SD Card</StoreID><CardName>SD%20Card</CardName><DeviceType>DeviceCard</DeviceType>"
						+ "<Response><Subscriptions><Subscription><Subscription-id>pack-harbour</Subscription-id></Subscription></Subscriptions></Response></XmlData>");
					Assert.DoesNotContain("No device", reply);
					Assert.True(File.Exists(Path.Combine(program.Card, "MelsatiaStore/Store.xml")), reply);
					Assert.True(Client.Until(() => (Page(program.Port, "/searchresult?main=1&txtSearch=lighthouse") ?? "").Contains("page?name="), 60));

					// the crawled site itself, added to the card, is synced whole and listed there
					string url = client.Server.ServiceUrl.Replace("/service", "/files/site/index.html");
					Assert.Contains("1 content added", client.Post("/savemysubs?request=add", "XMLData=<XmlData><StoreID>SD Card</StoreID><CardName>SD%20Card</CardName><DeviceType>DeviceCard</DeviceType>"
						+ "<Response><Favorites><Favorite><ID>" + Melsatia.Utilities.Utils.GenerateSiteId(url) + "</ID><SiteName>Harbour</SiteName><DisplayUrl>" + Uri.EscapeDataString(url) + "</DisplayUrl></Favorite></Favorites></Response></XmlData>"));
					Assert.True(Client.Until(() => (Page(program.Port, "/allwebsites") ?? "").Contains("Harbour"), 60), Page(program.Port, "/allwebsites"));
				}
			}
		}
	}
}
