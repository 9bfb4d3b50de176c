/*
 * Collects the two-letter language codes declared by store packages into a set. Each package's
 * data directory may hold a language.xml file whose language elements are joined with commas. A
 * missing file counts as "en", and a failed read gives an empty string, which adds nothing. Codes
 * are split, cut to their first two characters and lowercased before being stored as Hashtable
 * keys with empty values. IsPresent and GetAllLanguages query that set; after Cleanup the set is
 * null, so both throw.
 */
using System;
using System.Collections;
using System.IO;
using Melsatia.Store;
using System.Text;
using System.Xml;

namespace AccessLucene.ReadLanguages
{
    public class ReadLanguage
    {
        private const string LANGUAGE_XML = "language.xml";
        private const string DEFAULT_LANGUAGE = "en";
        private Hashtable allLanguages;
        /// <summary>
        /// Set only while the excluding constructor scans, then reset to null.
        /// </summary>
        private Package excludePackage = null;

        public ReadLanguage()
        {
            //Get all the packages installed on the device.
            Readpackage();
        }

        private void Readpackage()
        {
            allLanguages = new Hashtable();

            Package[] packages = Melsatia.Store.DeviceStoreManager.Instance.Packages;
            string dataBaseDir;
            string lang;
            foreach (Package pack in packages)
            {
                if (excludePackage == null || !pack.Number.Equals(excludePackage.Number))
                {
                    dataBaseDir = pack.DataPath;
                    lang = ReadConfiguration(dataBaseDir);
                    AddLanguage(lang);
                }
            }
        }

        /// <summary>
        /// Skips any package whose Number equals the given package's Number.
        /// </summary>
        public ReadLanguage(Package excludePackage)
        {
            this.excludePackage = excludePackage;
            Readpackage();
            this.excludePackage = null;
        }

        /// <summary>
        /// Scans only the given array; excludePackage is still null here, so no package is skipped.
        /// </summary>
        public ReadLanguage(Package[] packages)
        {
            allLanguages = new Hashtable();
            string dataBaseDir;
            string lang;
            foreach (Package pack in packages)
            {
                if (excludePackage == null || !pack.Number.Equals(excludePackage.Number))
                {
                    dataBaseDir = pack.DataPath;
                    lang = ReadConfiguration(dataBaseDir);
                    AddLanguage(lang);
                }
            }
        }

        private void AddLanguage(string lang)
        {
            if (lang == null || lang == string.Empty)
                return;
            char[] delemeters = new char[] { ',', ';', ' ' };
            String[] langs = lang.Split(delemeters);
            for (int i = 0; i < langs.Length; i++)
            {
                // Empty or one-character pieces are dropped, e.g. "en-US; fr" splits into "en-US",
                // "" and "fr", giving keys "en" and "fr".
                if (langs[i].Length >= 2)
                {
                    string key = langs[i].Substring(0, 2).ToLower();
                    if (!allLanguages.ContainsKey(key))
                        allLanguages.Add(key, string.Empty);
                }
            }
        }

        private string ReadConfiguration(string DataBaseDir)
        {
            StringBuilder sb = new StringBuilder(string.Empty);
            string lang = string.Empty;
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                // External references in the file are not fetched.
                xmlDoc.XmlResolver = null;
                string filename = Path.Combine(DataBaseDir, LANGUAGE_XML);
                if (!File.Exists(filename))
                    return (DEFAULT_LANGUAGE);
                xmlDoc.Load(filename);
                XmlElement root = xmlDoc.DocumentElement;
                XmlElement resultNode;
                // Only direct children of the root named exactly "language" count, each followed
                // by a comma.
                foreach (XmlNode n in root.ChildNodes)
                {
                    resultNode = n as XmlElement;
                    if (resultNode != null && resultNode.Name.Equals("language"))
                        sb.Append(resultNode.InnerText).Append(",");
                }
                lang = sb.ToString();
                // Removes the trailing comma; with no language elements the string is empty,
                // Substring throws, and the catch leaves the empty result.
                lang = lang.Substring(0, lang.Length - 1);
            }
            catch { }
            return lang;
        }

        public void Cleanup()
        {
            allLanguages.Clear();
            allLanguages = null;
        }

        public bool IsPresent(string lang)
        {
            // The lookup is case-sensitive and keys are lowercase, so "FR" is not found where "fr"
            // is.
            return allLanguages.ContainsKey(lang);
        }

        public string GetAllLanguages()
        {
            ICollection langs = allLanguages.Keys;
            StringBuilder sb = new StringBuilder();
            string lang = string.Empty;
            // The order of keys in the comma-joined result is not defined; no keys gives an empty
            // string.
            if (langs.Count >= 1)
            {
                foreach (string lanuguage in langs)
                {
                    sb.Append(lanuguage).Append(",");
                }
                lang = sb.ToString();
                lang = lang.Substring(0, lang.Length - 1);
            }
            return lang;
        }
    }
}
