using System.Net;
using System.Net.Sockets;
using System.Xml;

namespace Tests.Shared
{
	/// <summary>
	/// What several test projects set up the same way (compiled into each, not copied): free
	/// loopback ports and the keys of a program's Config.xml.
	/// </summary>
	public static class TestSetup
	{
		public static int FreePort()
		{
			return FreePort(SocketType.Stream, ProtocolType.Tcp);
		}

		public static int FreePort(SocketType type, ProtocolType protocol)
		{
			using (Socket s = new Socket(AddressFamily.InterNetwork, type, protocol))
			{
				s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
				return ((IPEndPoint)s.LocalEndPoint).Port;
			}
		}

		// Sets appSettings keys of the Config.xml, adding the missing ones: key, value, key, value, ...
		public static void Configure(string file, params string[] settings)
		{
			XmlDocument config = new XmlDocument();
			config.Load(file);
			XmlNode appSettings = config.SelectSingleNode("/configuration/appSettings");
			for (int i = 0; i < settings.Length; i += 2)
			{
				XmlElement add = (XmlElement)appSettings.SelectSingleNode("add[@key='" + settings[i] + "']");
				if (add == null)
				{
					add = config.CreateElement("add");
					add.SetAttribute("key", settings[i]);
					appSettings.AppendChild(add);
				}
				add.SetAttribute("value", settings[i + 1]);
			}
			config.Save(file);
		}
	}
}
