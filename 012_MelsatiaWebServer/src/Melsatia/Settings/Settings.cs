/*
 * Loads server, search-collapse and GPS-port options from an XML config file beside the executing
 * assembly and exposes them as public fields on one lazily created shared instance. Read copies
 * each recognised key's raw string into a name/value collection, then parses those strings into
 * typed fields. Update writes that same collection back out in the layout Read expects.
 * GetGpsSettings packs the three GPS values for callers and returns null when no COM port is
 * configured.
 */
using System;
using System.Collections.Specialized;
using System.Xml;
using System.Reflection;

namespace Melsatia.Settings
{
    /// <summary>
    /// Read sets this from the numeric "searchindextype" value, so the config holds 0 or 1 rather
    /// than the member name.
    /// </summary>
    public enum SearchIndexTypes
    {
        /// <summary>
        /// One different index for each file type. 
        /// For Example:
        /// wikipedia.page
        /// wikipedia.recipe
        /// patch.page
        /// </summary>
        STYPE_SINGLE = 0,

        /// <summary>
        /// One file that contains all documents in this file.
        /// For example:
        /// wikipedia
        /// patch
        /// </summary>
        STYPE_MULTIPLE = 1
    }

    /// <summary>
    /// Read sets this from the numeric "collapsetype" value (0, 1 or 2).
    /// </summary>
    public enum CollapseTypes
    {
        /// <summary>
        /// returns unlimited search results
        /// </summary>
        None = 0,
        /// <summary>
        /// displays only one search result per domain
        /// </summary>
        DomainOnly = 1,
        /// <summary>
        /// displays one search result showing a content title and
        /// url for a site
        /// </summary>
        TitleDomain = 2

    }

    public class MelsatiaSettings
    {
        private static MelsatiaSettings _self = null;
        private string m_strLogFile = "Config.xml";
        private NameValueCollection m_nvlSettings = null;

        public SearchIndexTypes SearchIndexType;
        public int CollapseGroupSize;
        public CollapseTypes CollapseType;
        public int Port;
        public string WebRoot;
        public string CWD;
        public string ComPort;
        public int BaudRate;
        public int GpsTimer;
        
        /// <summary>
        /// Private so that instances come only through Instance, and the file is read during
        /// construction.
        /// </summary>
        private MelsatiaSettings()
        {
            Read();
        }

        internal void Read()
        {
            CWD = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase);
            WebRoot = CWD + "\\Home\\";
            m_strLogFile = CWD + "\\" + m_strLogFile;

            try
            {
                if (!System.IO.File.Exists(m_strLogFile))
                    throw new System.IO.FileNotFoundException(m_strLogFile + " could not be found.");

                XmlDocument doc = new XmlDocument();
                // With no resolver, DTDs and external entities referenced by the file are not
                // fetched.
                doc.XmlResolver = null;

                // get document from file
                doc.Load(m_strLogFile);

                XmlElement root = doc.DocumentElement;

                // Only the children of the root's first child are scanned, which matches the
                // configuration/appSettings/add layout that Update writes.
                System.Xml.XmlNodeList nodeList = root.ChildNodes.Item(0).ChildNodes;

                m_nvlSettings = new NameValueCollection();

                foreach (XmlNode node in nodeList)
                {
                    // Every scanned node must carry "key" and "value" attributes. Unrecognised
                    // keys are skipped.
                    switch (node.Attributes["key"].Value)
                    {
                        case ("serverport"):
                            // Add appends rather than replaces. With two "serverport" entries of
                            // 80 and 8080, Get returns "80,8080" and int.Parse throws a
                            // FormatException.
                            m_nvlSettings.Add("serverport", node.Attributes["value"].Value);
                            break;
                        case ("searchindextype"):
                            m_nvlSettings.Add("searchindextype", node.Attributes["value"].Value);
                            break;
                        case ("collapsegroupsize"):
                            m_nvlSettings.Add("collapsegroupsize", node.Attributes["value"].Value);
                            break;
                        case ("collapsetype"):
                            m_nvlSettings.Add("collapsetype", node.Attributes["value"].Value);
                            break;
                        case ("gpscomport"):
                            m_nvlSettings.Add("gpscomport", node.Attributes["value"].Value);
                            break;
                        case ("gpsbaudrate"):
                            m_nvlSettings.Add("gpsbaudrate", node.Attributes["value"].Value);
                            break;
                        case ("gpsrefreshinterval"):
                            m_nvlSettings.Add("gpsrefreshinterval", node.Attributes["value"].Value);
                            break;
                    }


                }


            }
            catch (Exception exc)
            {
                throw exc;
            }

            // A key missing from the file makes Get return null, and every Parse here then throws
            // except ComPort's. The uint cast to the enum accepts any number, so 5 yields a value
            // outside the declared members.
            this.SearchIndexType = (SearchIndexTypes)uint.Parse(m_nvlSettings.Get("searchindextype"));
            this.CollapseGroupSize = (int.Parse(m_nvlSettings.Get("collapsegroupsize")));
            this.CollapseType = (CollapseTypes)uint.Parse(m_nvlSettings.Get("collapsetype"));
            this.Port = int.Parse(m_nvlSettings.Get("serverport"));
            this.BaudRate = int.Parse(m_nvlSettings.Get("gpsbaudrate"));
            // ComPort stays null when "gpscomport" is absent, which GetGpsSettings treats as GPS
            // being off.
            this.ComPort = m_nvlSettings.Get("gpscomport");
            this.GpsTimer = int.Parse(m_nvlSettings.Get("gpsrefreshinterval"));
        }

        /// <summary>
        /// The file is overwritten with only the keys Read kept, in the order they were read.
        /// Values assigned to the public fields are not copied into the collection, so the strings
        /// originally loaded are what gets written.
        /// </summary>
        internal void Update()
        {

            try
            {
                XmlTextWriter writer = new XmlTextWriter(m_strLogFile, System.Text.Encoding.UTF8);

                // open the document
                writer.WriteStartDocument();
                writer.WriteStartElement("configuration");
                writer.WriteStartElement("appSettings");

                for (int i = 0; i < m_nvlSettings.Count; i++)
                {
                    writer.WriteStartElement("add");
                    writer.WriteStartAttribute("key", string.Empty);
                    writer.WriteRaw(m_nvlSettings.GetKey(i));
                    writer.WriteEndAttribute();

                    writer.WriteStartAttribute("value", string.Empty);
                    writer.WriteRaw(m_nvlSettings.Get(i));
                    writer.WriteEndAttribute();
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
                writer.WriteEndElement();

                writer.Close();

            }
            catch (Exception exc)
            {
                throw exc;
            }

        }


        /// <summary>
        /// The first access constructs the instance and reads the file, so a missing or malformed
        /// config surfaces as an exception from this getter.
        /// </summary>
        public static MelsatiaSettings Instance
        {
            get
            {
                if (_self == null)
                {
                    _self = new MelsatiaSettings();
                }
                return _self;
            }
        }

        /// <summary>
        /// Returns { ComPort as string, BaudRate as boxed int, GpsTimer as boxed int }, so callers
        /// must index and cast in that order.
        /// </summary>
        public object[] GetGpsSettings()
        {
            if (this.ComPort == null || this.ComPort == string.Empty)
                return null;

            object[] ret = new object[3];
            ret[0] = this.ComPort;
            ret[1] = this.BaudRate;
            ret[2] = this.GpsTimer;
            return ret;
        }
    }
}
