/*
 * Keeps program settings as string key-value pairs, stored either in the Windows registry or in an
 * in-memory Hashtable that is mirrored to config.xml under the data path. One lazily created
 * instance loads the table once: from the child elements of the existing file's Config elements
 * or, when no file exists, from built-in defaults plus a build value read from tracker.txt. Each
 * public get or set asks MelsatiaLocation where the program runs: FIXED goes to the registry (HKCU
 * for the CU methods, HKLM for the others), while U3 and REMOVABLE use the table, and each table
 * write through SetValue or SetCUValue rewrites the whole file. Most errors are swallowed and come
 * back as empty, null or false results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections;
using System.Xml.XPath;
using System.Xml;
using Microsoft.Win32;
using System.Runtime.CompilerServices;

namespace Melsatia.Utilities
{
    /// <summary>
    /// Settings store that reads and writes either the registry or an in-memory table saved to
    /// config.xml, chosen per call by the location reported by MelsatiaLocation.
    /// </summary>
    public class DiskConfigurationManager
    {
        #region *** Singleton Implementation ***
            /// <summary>
            /// Set the self member to null as the class has no instances
            /// </summary>
            private static DiskConfigurationManager _self = null;

            /// <summary>
            /// Guards only the first creation of the instance.
            /// </summary>
            private static Object _syncRoot = new Object();

            /// <summary>
            /// For a Singleton the default constructors access modifier should be set to private.
            /// </summary>
            private DiskConfigurationManager()
            {
                // The table has to exist before LoadConfig runs, because both load paths add
                // entries to it.
                this.configTable = new System.Collections.Hashtable();
                this.LoadConfig();
            }

            public static DiskConfigurationManager Instance
            {
                get
                {
                    // The check outside the lock skips locking once the instance exists; the check
                    // inside it stops two threads that both saw null from each building an
                    // instance.
                    if (_self == null)
                    {
                        lock (_syncRoot)
                        {
                            if (_self == null)
                            {
                                _self = new DiskConfigurationManager();
                            }
                        }
                    }

                    return _self;
                }
            }

        #endregion
        #region *** Private Members ***
            private Hashtable configTable;
            private XPathDocument xpdoc;
            private XPathNavigator xpnav;
            private XPathNodeIterator xpitr;
            /// <summary>
            /// This name is joined under the data path's Melsatia//Database// folder for every load
            /// and save.
            /// </summary>
            private String CONFIG_XML = "config.xml";
        #endregion
        #region *** Private Methods ***
        /// <summary>
        /// First start the configuration manager. Either load the exisitng config file
        /// if one exists or if one does not start constructing the file.
        /// </summary>
        /// <returns>True or False</returns>
        private bool LoadConfig()
        {
            // With no config file present, the table is seeded in memory only; nothing is written
            // to disk until WriteConfigToDisk runs, for example on the first disk-backed SetValue.
            if (!File.Exists(Path.Combine(DataPath.Instance.GetDataPath(), "Melsatia//Database//" + this.CONFIG_XML)))
            {
                #region "Create a new config file"
                // This is also the fallback kept when tracker.txt cannot be read.
                String fileContents = "1111111";
                //create a new config file.
                try
                {
                    // Only the first line of tracker.txt, found next to the executing assembly, is
                    // used. A missing file, or an empty one where ReadLine returns null and Trim
                    // throws, lands in the catch.
                    StreamReader sr = new StreamReader(Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "tracker.txt"));
                    fileContents = sr.ReadLine().Trim();
                    sr.Close();
                }
                catch (Exception)
                {
                    fileContents = "1111111";
                }

                //initialize the default values for main config elements
                try
                {
                    this.AddToTable("BuildTracker", fileContents);
                    this.AddToTable("Port", "9766");
                    this.AddToTable("ShowWelcomePage", "1");
                    this.AddToTable("Token", "abc");
                    this.AddToTable("PopUpForPacks", "1");
                }
                catch (Exception) { }

                #endregion
            }
            else
            {
                #region "Read local config file"
                //config file does exists. load it up 
                XPathDocument xpdoc;
                // DTDs are ignored and no resolver is set, so nothing outside config.xml is
                // fetched while it is parsed.
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.DtdProcessing = DtdProcessing.Ignore;
                settings.XmlResolver = null;
                using (XmlReader reader = XmlReader.Create(Path.Combine(DataPath.Instance.GetDataPath(), "Melsatia//Database//" + this.CONFIG_XML), settings))
                {
                    xpdoc = new XPathDocument(reader);
                }
                XPathNavigator xpnav = xpdoc.CreateNavigator();
                // This selects every Config element at any depth; the direct element children of
                // each become entries keyed by local name, with their text as the value.
                XPathExpression expr = xpnav.Compile("//Config");
                XPathNodeIterator xpitr = xpnav.Select(expr);

                while (xpitr.MoveNext())
                {
                    XPathNavigator itr = xpitr.Current.Clone();
                    if (itr.HasChildren)
                    {
                        XPathNodeIterator childItr = itr.SelectChildren(XPathNodeType.Element);
                        while (childItr.MoveNext())
                        {
                            // Hashtable.Add throws on a repeated key and the catch drops it, so
                            // the first occurrence wins. For example, with Port 1 and then Port 2
                            // under Config, the table keeps "1".
                            try { this.configTable.Add(childItr.Current.LocalName, childItr.Current.Value); }
                            catch (Exception) { }
                        }
                    }
                }
                #endregion
            }

            // Parse errors from an existing but malformed file are not caught here and pass up
            // through the constructor to the Instance getter.
            return true;
        }
        /// <summary>
        /// Inserts a new key or overwrites an existing one.
        /// </summary>
        private void AddToTable(String key, String valueprop)
        {
            try
            {
                if (!this.configTable.ContainsKey(key))
                {
                    this.configTable.Add(key, valueprop);
                }
                else
                {
                    this.configTable[key] = valueprop;
                }
            }
            catch (Exception) { }
        }
        #endregion
        #region *** Disk Write Operations ***

        /// <summary>
        /// Writes the whole table as one Config element with a child element per key. Hashtable
        /// order is not defined, so element order may differ between saves.
        /// </summary>
        public bool WriteConfigToDisk()
        {
            StringWriter sw = null;
            XmlTextWriter xw;
            object[] keys;
            try
            {
                // The XML is built in a StringWriter first, so a failure while writing elements
                // returns false before the file on disk is touched.
                sw = new StringWriter();
                xw = new System.Xml.XmlTextWriter(sw);
                keys = new object[this.configTable.Count];
                this.configTable.Keys.CopyTo(keys, 0);
                xw.WriteStartElement("Config");
                for (int i = 0; i < keys.Length; i++)
                {
                    string key = keys[i].ToString();
                    if (key != null)
                    {
                        // Empty keys are skipped because an element needs a name.
                        if (key != string.Empty)
                        {
                            this.WriteConfigDetails(xw, key);
                        }
                    }
                }
                xw.WriteEndElement();
                xw.Close();
            }
            catch (Exception)
            {
                return false;
            }

            try
            {
                string xmlString = sw.ToString();
                XmlDocument xmldoc = new XmlDocument();
                // The text is parsed back into an XmlDocument and saved over config.xml. Errors
                // during the save are caught and the method still returns true.
                xmldoc.LoadXml(xmlString);
                xmldoc.Save(Path.Combine(DataPath.Instance.GetDataPath(), "Melsatia//Database//" + this.CONFIG_XML));
            }
            catch (Exception) { }
            return true;
        }

        /// <summary>
        /// Helper function to write the configuration variable information 
        /// to the file in xml format
        /// </summary>
        /// <param name="xmlWriter">file writer object</param>
        /// <param name="property">configTable key to write the value for</param>
        /// <returns>[status of the write operation/exception]</returns>
        private bool WriteConfigDetails(XmlWriter xmlWriter, string property)
        {
            try
            {
                // Any exception here is caught and true is still returned, so the caller never
                // learns which key failed.
                xmlWriter.WriteElementString(property, this.configTable[property].ToString());
            }
            catch (Exception) { }
            return true;
        }

            
        /// <summary>
        /// With a FIXED location this reads HKCU and gives an empty string when the value is
        /// absent. With U3 or REMOVABLE it reads the table, and any other location gives null.
        /// </summary>
        public String getCUValue(string key)
        {
            if (MelsatiaLocation.Instance.LocationForMelsatia == Location.FIXED)
            {
                Object objValue = this.ReadCURegistry(key);
                if (objValue != null) { return objValue.ToString();}
                else { return string.Empty;}
            }
            else if (MelsatiaLocation.Instance.LocationForMelsatia == Location.U3 || 
                MelsatiaLocation.Instance.LocationForMelsatia == Location.REMOVABLE)
            { return this.ReadDisk(key); }
            else { return null; }
        }

        /// <summary>
        /// With a FIXED location this writes HKCU and with U3 or REMOVABLE it writes the table and
        /// file. Any other location stores nothing and returns false.
        /// </summary>
        public bool SetCUValue(string key, Object propvalue)
        {
            if (MelsatiaLocation.Instance.LocationForMelsatia == Location.FIXED)
            { return this.WriteCURegistry(key,propvalue); }
            else if (MelsatiaLocation.Instance.LocationForMelsatia == Location.U3 ||
                MelsatiaLocation.Instance.LocationForMelsatia == Location.REMOVABLE)
            { return this.WriteDisk(key, propvalue); }
            else { return false; }
        }

        /// <summary>
        /// Reads the same way as getCUValue, except that FIXED reads HKLM instead of HKCU.
        /// </summary>
        public string getValue(string key)
        {
            if (MelsatiaLocation.Instance.LocationForMelsatia == Location.FIXED)
            {
                Object objValue = this.ReadRegistry(key);
                if (objValue != null) { return objValue.ToString();}
                else { return string.Empty;}
            }
            else if (MelsatiaLocation.Instance.LocationForMelsatia == Location.U3 ||
                MelsatiaLocation.Instance.LocationForMelsatia == Location.REMOVABLE)
            { return this.ReadDisk(key); }
            else { return null; }
        }

        /// <summary>
        /// Writes the same way as SetCUValue, except that FIXED writes HKLM instead of HKCU.
        /// </summary>
        public bool SetValue(string key, Object propvalue)
        {
            if (MelsatiaLocation.Instance.LocationForMelsatia == Location.FIXED)
            { return this.WriteRegistry(key, propvalue); }
            else if (MelsatiaLocation.Instance.LocationForMelsatia == Location.U3 ||
                MelsatiaLocation.Instance.LocationForMelsatia == Location.REMOVABLE)
            { return this.WriteDisk(key, propvalue); }
            else { return false; }
        }

        /// <summary>
        /// Write a configuration value to be stored on removable disk. 
        /// </summary>
        /// <param name="key">configTable key</param>
        /// <param name="propValue">value for the previous key</param>
        /// <returns>[status of the write operation/exception]</returns>
        private bool WriteDisk(string key, Object propValue)
        {
            // Only the string form of the value is kept, which matches what LoadConfig reads back
            // from the file.
            if (this.configTable.ContainsKey(key))
            {
                this.configTable[key] = propValue.ToString();
            }
            else
            {
                this.configTable.Add(key, propValue.ToString());
            }
            //write it all to disk
            this.WriteConfigToDisk();

            // Returns true whatever WriteConfigToDisk reported.
            return true;
        }

        /// <summary>
        /// Write a configuration value to be stored in registry under key location : Software/MelsatiaInstall for LocalMachine
        /// </summary>
        private bool WriteRegistry(string key, Object propValue)
        {
            bool retval = false;

            try
            {
                // CreateSubKey opens the key or creates it if it is absent. Any exception, such as
                // one from missing access rights, is caught and the method returns false.
                RegistryKey keyTemp = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\MelsatiaInstall");
                keyTemp.SetValue(key, propValue);
                keyTemp.Close();
                retval = true;
            }
            catch (Exception) { }

            return retval;
        }

        /// <summary>
        /// Read a configuration value from  registry.
        /// HKLM -> Software -> MelsatiaInstall
        /// </summary>
        /// <param name="key">registry key name</param>
        /// <returns>registry value</returns>
        private Object ReadRegistry(string key)
        {
            try
            {
                // If the subkey does not exist, OpenSubKey returns null and GetValue throws. The
                // catch then returns null, which getValue turns into an empty string.
                RegistryKey keyTemp = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\MelsatiaInstall");
                Object objValue=keyTemp.GetValue(key);
                keyTemp.Close();
                return objValue;
            }
            catch (Exception)
            { return null; }
        }

        private bool WriteCURegistry(string key, Object propValue)
        {
            bool retval = false;

            try
            {
                RegistryKey keyTemp = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\MelsatiaInstall");
                keyTemp.SetValue(key, propValue);
                keyTemp.Close();
                retval = true;
            }
            catch (Exception) { }

            return retval;
        }

        /// <summary>
        /// Read a configuration value from  current user registry.
        /// HKCU -> Software -> MelsatiaInstall
        /// </summary>
        /// <param name="key">registry key name</param>
        /// <returns>registry value</returns>
        private Object ReadCURegistry(string key)
        {
            try
            {
                // Behaves like ReadRegistry but under HKCU, so a missing subkey or value also ends
                // as null.
                RegistryKey keyTemp = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\MelsatiaInstall");
                Object objValue=keyTemp.GetValue(key);
                keyTemp.Close();
                return objValue;
            }
            catch (Exception)
            { return null; }
        }

        /// <summary>
        /// Reads a config value from removable disk using the key string.
        /// </summary>
        private string ReadDisk(string key)
        {
            string value = string.Empty;

            try
            {
                // A missing key makes the Hashtable indexer return null, and ToString then throws.
                // The catch leaves the value empty, so ReadDisk("Nope") returns "".
                value = this.configTable[key].ToString();
            }
            catch (Exception) { }

            return value.ToString();
        }
        #endregion
    }
}
