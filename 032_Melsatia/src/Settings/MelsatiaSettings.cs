/*
 * Loads the program's settings once from Config.xml in the working directory into a name-value
 * list, serves them through typed properties and can write them back. The first use of Instance
 * creates the single object under a lock and calls Read, which records the data path first and
 * then copies only recognised keys from the file. Getters parse the stored text on every call.
 * Setters change only the in-memory list, so Update must be called to rewrite Config.xml with
 * every entry.
 */
using System;
using System.Xml ;
using System.IO ;
using System.Text ;
using System.Collections.Specialized ;

using Melsatia.Utilities ;

namespace Melsatia.Settings

{
    #region Enums
    /// <summary>
    /// Search Index Type.
    /// </summary>
    public enum SearchIndexTypes
    {
        STYPE_SINGLE = 0,
        STYPE_MULTIPLE
    }
    public enum CollapseTypes
    {
        None = 0,
        DomainOnly,
        TitleDomain
    }

    /// <summary>
    /// The P2P settings.
    /// </summary>
    public enum P2PStateEnum
    {
        ON,
        THROTTLE,
        OFF,
        ASK_NEXT_TIME
    }
    #endregion
	/// <summary>
	/// Summary description for MelsatiaSettings.
	/// </summary>
	public class MelsatiaSettings
	{
        #region private strings
        /// <summary>
        /// A relative file name, so both Read and Update resolve it against the process's current
        /// working directory.
        /// </summary>
        private const string m_strLogFile = "Config.xml" ;
        /// <summary>
        /// Key under which Read stores the data path; it is taken from DataPath, never from the
        /// file.
        /// </summary>
        private const string MELSATIAPATH = "melsatialocation";
        #endregion

        #region Private members

        /// <summary>
        /// Holds the single instance; it is created lazily by Instance and stays null until first
        /// use.
        /// </summary>
        private static MelsatiaSettings g_Settings = null ;
       
        /// <summary>
        /// Guards creation of g_Settings so that concurrent first callers construct and read only
        /// one instance.
        /// </summary>
        private static readonly object instanceLock = new object();

        /// <summary>
        /// Stays null until Read fills it. Every property getter and Update rely on it.
        /// </summary>
        private NameValueCollection m_nvlSettings = null ;

        /// <summary>
        /// Fixed in code; it is neither read from nor written to Config.xml.
        /// </summary>
        private string WEBROOT = @"Home/";

        #endregion

        #region Constructor

        /// <summary>
        /// Protected, so outside code obtains the object only through Instance, which also makes
        /// sure Read has run.
        /// </summary>
        protected MelsatiaSettings()
		{
		}

        #endregion

        #region private Methods
        internal void Read()
        {
            try
            {
                // A missing file stops loading with FileNotFoundException. No defaults are built.
                if (!File.Exists(m_strLogFile))
                {
                    throw new FileNotFoundException("Config.xml could not be found.");
                }

                string strMelsatiaPath = "Not Found";
                    
                XmlDocument xdoc = new XmlDocument();
                // With no resolver, references to external DTDs or entities in the file are not
                // fetched while loading.
                xdoc.XmlResolver = null;
                xdoc.Load(m_strLogFile);
                XmlElement xEl = xdoc.DocumentElement;

                // The first child node of the root is taken as the settings container, so it must
                // be the appSettings element, which is the layout Update writes.
                XmlNodeList xAppSettings = xEl.ChildNodes.Item(0).ChildNodes;

                m_nvlSettings = new NameValueCollection();

                // The data path goes in first, so Update writes it as the first add element. On
                // the next Read that entry is skipped, because the key is not in the switch, and
                // the value is derived again.
                strMelsatiaPath = DataPath.Instance.GetDataPath();
                m_nvlSettings.Add(MELSATIAPATH, strMelsatiaPath);

                // Only the eight keys in the switch are kept. Any other key in the file is dropped
                // and disappears when Update next rewrites it.
                foreach (XmlNode node in xAppSettings)
                {
                    // Comments and other non-element nodes are skipped, so only add elements are
                    // read.
                    if (node.NodeType != XmlNodeType.Element)
                    {
                        continue;
                    }
                    // Every element child must carry a key attribute, and a matched one must carry
                    // a value attribute. A key repeated in the file appends a second value, and
                    // Get then returns the two joined with a comma.
                    switch (node.Attributes["key"].Value)
                    {
                        case "serverport":

                            m_nvlSettings.Add("serverport", node.Attributes["value"].Value);
                            break;

                        case "devicecommport":

                            m_nvlSettings.Add("devicecommport", node.Attributes["value"].Value);
                            break;

                        case "devicedownloadport":

                            m_nvlSettings.Add("devicedownloadport", node.Attributes["value"].Value);
                            break;

                        case "devicediscoveryport":

                            m_nvlSettings.Add("devicediscoveryport", node.Attributes["value"].Value);
                            break;

                        case "searchindextype":

                            m_nvlSettings.Add("searchindextype", node.Attributes["value"].Value);
                            break;

                        case "collapsegroupsize":

                            m_nvlSettings.Add("collapsegroupsize", node.Attributes["value"].Value);
                            break;

                        case "collapsetype":

                            m_nvlSettings.Add("collapsetype", node.Attributes["value"].Value);
                            break;

                        case "memorycardroot":

                            m_nvlSettings.Add("memorycardroot", node.Attributes["value"].Value);
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Rewrites Config.xml from scratch as configuration/appSettings with one add element per
        /// stored entry, so the file ends up exactly matching the in-memory list.
        /// </summary>
        internal void Update()
        {
            try
            {
                XmlTextWriter writer = new XmlTextWriter(m_strLogFile, Encoding.UTF8);
                writer.WriteStartDocument();
                writer.WriteStartElement("configuration");
                writer.WriteStartElement("appSettings");
                // Walks the list by index, writing each key and its value as attributes of one add
                // element.
                for (int i = 0; i < m_nvlSettings.Count; i++)
                {
                    writer.WriteStartElement("add");
                    writer.WriteStartAttribute("key", string.Empty);
                    writer.WriteString(m_nvlSettings.GetKey(i));
                    writer.WriteEndAttribute();
                    writer.WriteStartAttribute("value", string.Empty);
                    writer.WriteString(m_nvlSettings.Get(i));
                    writer.WriteEndAttribute() ;
                    writer.WriteEndElement() ;
                }

                // The two WriteEndElement calls close appSettings and then configuration. Close
                // flushes the writer and releases the file.
                writer.WriteEndElement();
                writer.WriteEndElement();

                writer.Close();
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        #endregion

        #region Singleton

        public static MelsatiaSettings Instance 
        {
            get
            {
                // Creation and Read happen together inside the lock, so no caller can see an
                // instance whose list has not been filled.
                lock (instanceLock)
                {
                    if (g_Settings == null)
                    {
                        g_Settings = new MelsatiaSettings();
                        g_Settings.Read();
                    }
                }
                return g_Settings ;
            }
        }
        #endregion

        #region Properties

       
        /// <summary>
        /// Stored as the enum's integer in text, for example STYPE_MULTIPLE as "1". The getter
        /// casts the parsed number without checking that it names a defined member.
        /// </summary>
        public SearchIndexTypes SearchIndexType
        {
            get
            {
                return ((SearchIndexTypes) Int32.Parse(m_nvlSettings.Get("searchindextype")));
            }
            set
            {
                // Set adds the key if it is absent and replaces it otherwise. The change reaches
                // the file only through Update.
                m_nvlSettings.Set("searchindextype", ((int) value).ToString());
            }
        }
        public int Port
        {
            get 
            {
                // No default. A missing key makes Get return null, which Int32.Parse rejects with
                // ArgumentNullException, and non-numeric text raises FormatException.
                return (Int32.Parse (m_nvlSettings.Get ("serverport"))) ;
            }

            set
            {
                m_nvlSettings.Set ("serverport", value.ToString() );
            }
        }
        public int DeviceCommPort
        {
            get 
            {
                // Falls back to 20300 when the key is missing or its text does not parse. The
                // empty catch swallows the parse error.
                int nport = 20300;
                try
                {
                    nport = (Int32.Parse (m_nvlSettings.Get ("devicecommport"))) ;
                }
                catch{}
                return nport ;
            }
            set
            {
                m_nvlSettings.Set ("devicecommport", value.ToString() );
            }
        }
        public int DeviceDownloadPort
        {
            get 
            {
                // Falls back to 20600 in the same way as DeviceCommPort when the key is absent or
                // not a number.
                int nport = 20600;
                try
                {
                    nport = (Int32.Parse (m_nvlSettings.Get ("devicedownloadport"))) ;
                }
                catch{}
                return nport ;
            }
            set
            {
                m_nvlSettings.Set ("devicedownloadport", value.ToString() );
            }
        }

        /// <summary>
        /// The UDP port the discovery daemon answers devices on (the daemon's own default when
        /// the key is missing or not a number).
        /// </summary>
        public int DeviceDiscoveryPort
        {
            get 
            {
                int nport = 20500;
                try
                {
                    nport = (Int32.Parse (m_nvlSettings.Get ("devicediscoveryport"))) ;
                }
                catch{}
                return nport ;
            }
        }

        /// <summary>
        /// Read-only: built from the data path recorded when the settings were first read.
        /// </summary>
        public string MelsatiaFolder
        {
            get
            {
                // For example, a data path of C:\Data gives C:\Data\Melsatia.
                return Path.Combine(m_nvlSettings.Get(MELSATIAPATH), "Melsatia");
            }
        }

        /// <summary>
        /// The folder whose subfolders stand for the memory cards in the machine's card slots
        /// (empty when Config.xml names none).
        /// </summary>
        public string MemoryCardRoot
        {
            get
            {
                string root = m_nvlSettings.Get("memorycardroot");
                return root == null ? string.Empty : root;
            }
        }

        public string WebRoot
        {
            get
            {
                return WEBROOT;
            }
        }

        /// <summary>
        /// Like Port, this has no fallback, so Config.xml must supply collapsegroupsize as an
        /// integer.
        /// </summary>
        public int CollapseGroupSize
        {
            get
            {
                return (Int32.Parse(m_nvlSettings.Get("collapsegroupsize")));
            }

            set
            {
                m_nvlSettings.Set("collapsegroupsize", value.ToString());
            }
        }
        /// <summary>
        /// Stored as the enum's integer, for example TitleDomain as "2". A missing key throws, as
        /// it does for CollapseGroupSize.
        /// </summary>
        public CollapseTypes CollapseType
        {
            get
            {
                return ((CollapseTypes)Int32.Parse(m_nvlSettings.Get("collapsetype")));
            }

            set
            {
                m_nvlSettings.Set("collapsetype", ((int)value).ToString());
            }
        }
        #endregion
	}
}
