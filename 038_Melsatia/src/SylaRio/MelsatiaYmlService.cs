using System;
using System.IO;
using System.Net;
using System.Xml;

namespace SylaRio
{
	/// <summary>
	/// The HTTP side of the Melsatia update server service: where it is (Url) and through which
	/// proxy it is reached. The address is the "updateserverurl" key of Config.xml.
	/// </summary>
	public class MelsatiaYmlService
	{
		private const string CONFIG_FILE = "Config.xml";
		private const string URL_KEY = "updateserverurl";

		private string m_url;
		private IWebProxy m_proxy;

		public MelsatiaYmlService()
		{
			m_url = ReadUrl();
		}

		public string Url
		{
			get { return m_url; }
			set { m_url = value; }
		}

		public IWebProxy Proxy
		{
			get { return m_proxy; }
			set { m_proxy = value; }
		}

		/// <summary>
		/// Config.xml is read from the working folder, as MelsatiaSettings reads it; no file or no
		/// key leaves the address empty.
		/// </summary>
		private static string ReadUrl()
		{
			try
			{
				if (!File.Exists(CONFIG_FILE))
					return null;
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.Load(CONFIG_FILE);
				XmlElement add = doc.SelectSingleNode("/configuration/appSettings/add[@key='" + URL_KEY + "']") as XmlElement;
				return add == null ? null : add.GetAttribute("value");
			}
			catch (XmlException)
			{
				return null;
			}
		}
	}
}
