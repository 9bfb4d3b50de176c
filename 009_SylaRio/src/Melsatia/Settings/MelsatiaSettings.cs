using System;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Text;
using System.Collections.Specialized;
namespace Melsatia.Settings
{
	/// <summary>
	/// Configurable settings
	/// </summary>
	public class MelsatiaSettings
	{
		/// <summary>
		/// Not locked, unlike NewPackIdInfo, so first use from two threads may read the config
		/// twice.
		/// </summary>
		static MelsatiaSettings _self = null;
		private string m_strLogFile = "Config.xml";
		NameValueCollection m_nvlSettings = null;
	
		/// <summary>
		/// Index type- single or multiple
		/// </summary>
		public SearchIndexTypes SearchIndexType;

		/// <summary>
		/// Number of items in a group to be collapsed
		/// </summary>
		public int CollapseGroupSize;

		/// <summary>
		/// Type of collapsing: Collapse the title - domain combination 
		/// or domain only
		/// </summary>
		public CollapseTypes CollapseType;

		/// <summary>
		/// port on which the server is running
		/// </summary>
		public int Port;

		/// <summary>
		/// root of the web server
		/// </summary>
		public string WebRoot;
		
		/// <summary>
		/// current working directory
		/// </summary>
		public string CWD;

		/// <summary>
		/// barcode port 
		/// </summary>
		public string ComPort;

		/// <summary>
		/// barcode baudrate
		/// </summary>
		public int BaudRate;

		//"once in how many milliseconds" to get a new
		//position from GPS
		public int GpsTimer;

		/// <summary>
		/// listening port for upload/download communication with
		/// device
		/// </summary>
		public int DeviceCommPort;

		public int DeviceDownloadPort;

		/// <summary>
		/// UDP port of the desktop's discovery daemon, and the address the discovery request goes
		/// to (the broadcast address when the setting is absent).
		/// </summary>
		public int DeviceDiscoveryPort;
		public string DesktopAddress;

		/// <summary>
		/// Instance MelsatiaSettings
		/// </summary>
		public static MelsatiaSettings Instance
		{
			get
			{
				if(_self == null)
					_self = new MelsatiaSettings();
				return _self;
			}
		}

		private MelsatiaSettings()
		{
			Read();
		}

		/// <summary>
		/// Config.xml is read from beside the executing assembly. The first child of the root must
		/// hold the add elements, each with key and value attributes. Unknown keys are ignored and
		/// a missing required key makes parsing throw.
		/// </summary>
		internal void Read()
		{
			CWD = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			WebRoot = CWD + "\\Home\\";
			// Calling Read again would prepend the folder a second time, because the field already
			// holds the full path.
			m_strLogFile = CWD + "\\" + m_strLogFile;

			try 
			{
				if(!File.Exists(m_strLogFile))
					throw new FileNotFoundException(m_strLogFile + " could not be found.");
				//load log file
				XmlDocument log = new XmlDocument();
				// No external entities or DTDs are fetched while loading.
				log.XmlResolver = null;
				log.Load(m_strLogFile);
				//iterate through the nodes
				XmlElement root = log.DocumentElement;
				XmlNodeList nodes = root.ChildNodes.Item(0).ChildNodes;

				//assign values
				m_nvlSettings = new NameValueCollection();
				foreach(XmlNode node in nodes)
				{
					if(node.NodeType != XmlNodeType.Element)
						continue;
					String strKey = node.Attributes["key"].Value;
					switch(strKey)
					{
						case "serverport": m_nvlSettings.Add("serverport", node.Attributes["value"].Value);
							break;
						case "searchindextype": m_nvlSettings.Add("searchindextype", node.Attributes["value"].Value);
							break;
						case "collapsegroupsize": m_nvlSettings.Add("collapsegroupsize", node.Attributes["value"].Value);
							break;
						case "collapsetype": m_nvlSettings.Add("collapsetype", node.Attributes["value"].Value);
							break;
						case "gpscomport": m_nvlSettings.Add("gpscomport", node.Attributes["value"].Value);
							break;
						case "gpsbaudrate": m_nvlSettings.Add("gpsbaudrate", node.Attributes["value"].Value);
							break;
						case "gpsrefreshinterval": m_nvlSettings.Add("gpsrefreshinterval", node.Attributes["value"].Value);
							break;
						case "devicecommport": m_nvlSettings.Add("devicecommport", node.Attributes["value"].Value);
							break;
						case "devicedownloadport": m_nvlSettings.Add("devicedownloadport", node.Attributes["value"].Value);
							break;
						case "devicediscoveryport": m_nvlSettings.Add("devicediscoveryport", node.Attributes["value"].Value);
							break;
						case "desktopaddress": m_nvlSettings.Add("desktopaddress", node.Attributes["value"].Value);
							break;
					}
				}
			}
			catch(Exception e) 
			{
				throw e;
			}


			// Parsing as uint first rejects negative numbers before the enum cast.
			SearchIndexType = (SearchIndexTypes)(int)uint.Parse(m_nvlSettings.Get("searchindextype"));
			CollapseGroupSize = int.Parse(m_nvlSettings.Get("collapsegroupsize"));
			CollapseType = (CollapseTypes)(int)uint.Parse(m_nvlSettings.Get("collapsetype"));
			Port = int.Parse(m_nvlSettings.Get("serverport"));
			BaudRate = int.Parse(m_nvlSettings.Get("gpsbaudrate"));
			ComPort = m_nvlSettings.Get("gpscomport");
			GpsTimer = int.Parse(m_nvlSettings.Get("gpsrefreshinterval"));

			// The two device ports default to 20600 and 20300 when their key is missing or
			// unparsable.
			DeviceDownloadPort = 20600;
			try
			{
				DeviceDownloadPort = int.Parse(m_nvlSettings.Get("devicedownloadport"));
			}
			catch	{}
			DeviceCommPort = 20300;
			try
			{
				DeviceCommPort = int.Parse(m_nvlSettings.Get("devicecommport"));
			}
			catch	{}
			// The discovery daemon's own default port.
			DeviceDiscoveryPort = 20500;
			try
			{
				DeviceDiscoveryPort = int.Parse(m_nvlSettings.Get("devicediscoveryport"));
			}
			catch	{}
			DesktopAddress = m_nvlSettings.Get("desktopaddress");
		}
		/// <summary>
		/// Rewrites the whole file from the values last read, not from the public fields. Values
		/// are written raw, so characters that need escaping in XML are written unescaped.
		/// </summary>
		internal void Update()
		{
			try
			{
				XmlTextWriter newLog = new XmlTextWriter(m_strLogFile, Encoding.UTF8);
				newLog.WriteStartDocument();
				newLog.WriteStartElement("configuration");
				newLog.WriteStartElement("appSettings");
				for(int i =0; i < m_nvlSettings.Count; i++)
				{
					newLog.WriteStartElement("add");
					newLog.WriteStartAttribute("key",string.Empty);
					newLog.WriteRaw(m_nvlSettings.GetKey(i));
					newLog.WriteEndAttribute();
					newLog.WriteStartAttribute("value",string.Empty);
					newLog.WriteRaw(m_nvlSettings.Get(i));
					newLog.WriteEndAttribute();
					newLog.WriteEndElement();
				}
				newLog.WriteEndElement();
				newLog.WriteEndElement();
				newLog.Close();
			}
			catch(Exception e) 
			{
				throw e;
			}
		}

		/// <summary>
		/// Returns the GPS datafields if the GPS port exists
		/// </summary>
		/// <returns></returns>
		public Object[] GetGpsSettings()
		{
			//if null then 
			if(ComPort == null || ComPort == string.Empty)
				return null;
			object[] settings = new object[3];
			settings[0] = this.ComPort;
			settings[1] = this.BaudRate;
			settings[2] = this.GpsTimer;
			return settings;
		}
	}
}
