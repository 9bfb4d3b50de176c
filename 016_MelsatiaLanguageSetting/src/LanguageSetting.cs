/*
 * Keeps the application's current language, culture code, encoding and resource folder in static
 * fields. Their starting values come from LanguageConstants, which reads LanguageSettings.xml once
 * from the working directory. Initialize loads the stored app settings and then resolves a
 * resource folder in order: the copy under the data path, then the copy beside the executing
 * assembly (copied into the data path), and otherwise the default culture, which is also written
 * back to the settings store. The getters run Initialize lazily under one shared lock, and
 * refreshResource clears the flag so that the next getter initializes again.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using Melsatia.Settings;
using Melsatia.Utilities;
using Melsatia.XMLStore;
using log4net;

namespace Melsatia.LanguageSetting
{
    public class LanguageOptions
    {
        private const string LANGUAGE_XML = "LanguageSettings.xml";

        /// <summary>
        /// Reading LanguageConstants runs its static constructor first, so these start from the XML
        /// values when that file was read. They are copied once, so a later ReadLanguageSetting
        /// call does not change them.
        /// </summary>
        public static String CurrentLanguageCountrtyCode = LanguageConstants.DEFUALT_LANGCOUNTRYCODE;

        public static String CurrentLanguage = LanguageConstants.DEFUALT_LANG;

        public static String CurrentEncoding = LanguageConstants.DEFUALT_ENCODING;

        /// <summary>
        /// Points at the default culture folder beside the executing assembly until Initialize or
        /// CopyLanguageResource replaces it.
        /// </summary>
        public static String CurrentLanguageResources = Path.Combine(LanguageConstants.DEFUALT_LANGUAGE_RESOURCES_FOLDER, LanguageConstants.DEFUALT_LANGCOUNTRYCODE);


        /// <summary>
        /// Holds the settings last loaded by Initialize and is null before the first Initialize.
        /// </summary>
        public static MelsatiaAppSettingArgs ws = null;

        private static readonly ILog LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Guards the Current* fields and Initiaized. C# lock is reentrant, so the getters calling
        /// Initialize, and Initialize calling updateLanguageInformation, while already holding it
        /// on the same thread do not deadlock.
        /// </summary>
        private static readonly Object lockObject = new Object();

        /// <summary>
        /// The getters call Initialize only while this is false. Either updateLanguageInformation
        /// overload also sets it, which stops a later getter from loading the stored settings.
        /// </summary>
        public static Boolean Initiaized = false;

        public static void updateLanguageInformation(String Language, String LanguageCountryCode, String Encoding)
        {
            lock (lockObject)
            {
                CurrentLanguage = Language;
                CurrentLanguageCountrtyCode = LanguageCountryCode;
                CurrentEncoding = Encoding;
                Initiaized = true;
            }
        }

        /// <summary>
        /// The language is the first two characters lower-cased, so "ar-SA" gives "ar" and "en-GB"
        /// gives "en". A null input throws NullReferenceException, and fewer than two characters
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        public static void updateLanguageInformation(String LanguageCountryCode)
        {
            lock (lockObject)
            {
                //LanguageCountryCode will be either en-gb OR ar-SA
                CurrentLanguage = LanguageCountryCode.Substring(0, 2).ToLower();
                CurrentLanguageCountrtyCode = LanguageCountryCode;
                CurrentEncoding = Utils.GetDefualtLanguageEncoding(LanguageCountryCode);
                Initiaized = true;
            }
        }

        //Please call this before UI start.
        public static void Initialize()
        {
            lock (lockObject)
            {
                ws = MetaDataStore.Instance.GetMelsatiaAppSettings();
                updateLanguageInformation(ws.Language, ws.LanguageCultureInfo, ws.LanguageDefualtEncoding);
                LOG.Info("Current melsatia language Culture: " + ws.LanguageCultureInfo);

                Initiaized = true;

                //now check and update language resources.
                string langResdir = Path.Combine(DataPath.Instance.GetDataPath(), "Melsatia");
                langResdir = Path.Combine(langResdir, LanguageConstants.LANGUAGE_RESOURCES);

                //check whether the language resources exist.
                if (!LanguageInformation.isLanguageResourcesAvailable(CurrentLanguageCountrtyCode, Path.Combine(langResdir, CurrentLanguageCountrtyCode)))
                {

                    //check whether language resources are available in default dir
                    if (LanguageInformation.isLanguageResourcesAvailable(CurrentLanguageCountrtyCode, Path.Combine(LanguageConstants.DEFUALT_LANGUAGE_RESOURCES_FOLDER, CurrentLanguageCountrtyCode)))
                    {

                        // If the copy succeeds, CurrentLanguageResources ends at the data-path
                        // copy. Otherwise it stays at the folder beside the assembly.
                        CopyLanguageResource(LanguageConstants.DEFUALT_LANGUAGE_RESOURCES_FOLDER, CurrentLanguageCountrtyCode);

                    }
                    else
                    {

                        LOG.Error("Language resources not found! " + CurrentLanguageCountrtyCode);
                        LOG.Info("Using Defualt Language Resource: " + LanguageConstants.DEFUALT_LANGCOUNTRYCODE);
                        // This switches the current culture to the default, so
                        // CurrentLanguageCountrtyCode changes here as well as the resource folder.
                        UseDefualtLanguaeResource();
                    }
                }
                else
                {
                    CurrentLanguageResources = Path.Combine(langResdir, CurrentLanguageCountrtyCode);
                }

            }

        }

        /// <summary>
        /// Takes no lock of its own; when reached from Initialize it runs under the lock already
        /// held. The stored settings are also overwritten with the default culture, so the next
        /// Initialize starts from it.
        /// </summary>
        public static void UseDefualtLanguaeResource()
        {
            updateLanguageInformation(LanguageConstants.DEFUALT_LANGCOUNTRYCODE);
            CopyLanguageResource(LanguageConstants.DEFUALT_LANGUAGE_RESOURCES_FOLDER,
                                 LanguageConstants.DEFUALT_LANGCOUNTRYCODE);

            //as this is un-available language update the DB with defualt language
            UpdateDatabase(LanguageConstants.DEFUALT_LANGCOUNTRYCODE);
        }

        /// <summary>
        /// The resource folder is set to the source first, so a failed or throwing copy still
        /// leaves it at a folder that can be read. Both the source and destination paths below are
        /// built from CurrentLanguageCountrtyCode.
        /// </summary>
        public static void CopyLanguageResource(String SrcResorceDir, String LanguageCountryCode)
        {

            CurrentLanguageResources = Path.Combine(SrcResorceDir, LanguageCountryCode);
            try
            {

                String destDir = Path.Combine(DataPath.Instance.GetDataPath(), "Melsatia");
                destDir = Path.Combine(destDir, LanguageConstants.LANGUAGE_RESOURCES);
                String destlangRes = Path.Combine(destDir, CurrentLanguageCountrtyCode);

                String SrclangRes = Path.Combine(LanguageConstants.DEFUALT_LANGUAGE_RESOURCES_FOLDER, CurrentLanguageCountrtyCode);

                // Removing the old copy makes the copy start from an empty folder. Any exception,
                // such as the folder not existing on a first run, is ignored.
                try
                {
                    //just delete so it will create the language resources again.
                    Directory.Delete(destlangRes, true);
                }
                catch (Exception)
                {
                }

                //now copy.
                if (Utils.CopyRecursively(SrclangRes, destlangRes))
                {
                    // The resource folder moves to the copy only when CopyRecursively reports
                    // success.
                    CurrentLanguageResources = destlangRes;
                }
            }
            catch (Exception Ex)
            {
                LOG.Error("Error in copying, so pointing to defualt path", Ex);
            }

        }


        /// <summary>
        /// Reads the value under the lock after making sure initialization ran, so it never returns
        /// a half-updated set from a concurrent update. GetLanguageCountryCode, GetEncoding and
        /// GetLanguageResourceDir below work the same way.
        /// </summary>
        public static String GetLanguage()
        {
            String res;

            lock (lockObject)
            {
                if (!Initiaized)
                {
                    Initialize();
                }

                res = CurrentLanguage;
            }
            return res;
        }

        public static String GetLanguageCountryCode()
        {
            String res;

            lock (lockObject)
            {
                if (!Initiaized)
                {
                    Initialize();
                }

                res = CurrentLanguageCountrtyCode;
            }
            return res;
        }

        public static String GetEncoding()
        {
            String res;

            lock (lockObject)
            {
                if (!Initiaized)
                {
                    Initialize();
                }

                res = CurrentEncoding;

            }
            return res;
        }

        public static String GetLanguageResourceDir()
        {
            String res;
            lock (lockObject)
            {
                if (!Initiaized)
                {
                    Initialize();
                }
                res = CurrentLanguageResources;
            }
            return res;

        }


        /// <summary>
        /// Reloads nothing itself. The next getter call runs Initialize again, which rereads the
        /// stored settings and repeats the resource check and copy.
        /// </summary>
        public static void refreshResource()
        {
            lock (lockObject)
            {
                Initiaized = false;
            }
        }

        /// <summary>
        /// Reads the stored settings, changes only the culture field and writes them back, leaving
        /// the stored language and encoding as they were. It returns the store's success flag,
        /// which callers such as UseDefualtLanguaeResource ignore.
        /// </summary>
        public static Boolean UpdateDatabase(String LanguageCultureInfo)
        {
            LOG.Info(LanguageCultureInfo + " Updating db.xml");
            //Update the DB.
            MelsatiaAppSettingArgs melsatiaAppSettings = MetaDataStore.Instance.GetMelsatiaAppSettings();
            melsatiaAppSettings.LanguageCultureInfo = LanguageCultureInfo;
            Boolean update = MetaDataStore.Instance.SetMelsatiaAppSettings(melsatiaAppSettings);
            if (!update)
            {
                LOG.Error("Failed to set the language " + LanguageCultureInfo + " in db.xml");
            }
            else
            {
                LOG.Info(LanguageCultureInfo + " -- updated db.xml");
            }

            return update;
        }


    }

    #region LanguageSettingXml.

    /// <summary>
    /// Field initializers run before the static constructor body, so "en", "en-GB" and
    /// "windows-1252" are in place before the XML can override them.
    /// </summary>
    public class LanguageConstants
    {
        public const string LANGUAGE_XML = "LanguageSettings.xml";
        public const string LANGUAGE_RESOURCES = "LanguageResources";

        public static String DEFUALT_LANG = "en";
        public static String DEFUALT_LANGCOUNTRYCODE = "en-GB";
        public static String DEFUALT_ENCODING = "windows-1252";

        /// <summary>
        /// Resolved against the folder of the executing assembly rather than the working directory.
        /// </summary>
        public static readonly String DEFUALT_LANGUAGE_RESOURCES_FOLDER = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), LanguageConstants.LANGUAGE_RESOURCES);

        private static readonly ILog LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        static LanguageConstants()
        {
            ReadLanguageSetting();
        }

        /// <summary>
        /// LANGUAGE_XML is a relative path, so it is looked up in the current working directory. If
        /// the file is missing, the built-in defaults are kept.
        /// </summary>
        public static void ReadLanguageSetting()
        {

            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, external DTDs and entities referenced by the file are not
                // fetched.
                xmlDoc.XmlResolver = null;
                if (!File.Exists(LANGUAGE_XML))
                {
                    return;
                }
                xmlDoc.Load(LANGUAGE_XML);
                XmlElement root = xmlDoc.DocumentElement;
                foreach (XmlNode node in root.ChildNodes)
                {
                    XmlElement item = node as XmlElement;
                    if (item != null)
                    {

                        // Element names are upper-cased before comparing, so "defualt_language"
                        // also matches. Unknown elements are skipped, and a later duplicate
                        // overwrites an earlier one.
                        if (item.Name.ToUpper().Equals("DEFUALT_LANGUAGE"))
                        {
                            DEFUALT_LANG = item.InnerText.Trim();
                        }
                        else if (item.Name.ToUpper().Equals("DEFUALT_LANGUAGE_COUNTRYCODE"))
                        {
                            DEFUALT_LANGCOUNTRYCODE = item.InnerText.Trim();
                        }
                        else if (item.Name.ToUpper().Equals("DEFUALT_ENCODING"))
                        {
                            DEFUALT_ENCODING = item.InnerText.Trim();
                        }

                    }
                }

            }
            catch (Exception Ex)
            {
                // Any load or parse error resets all three values, discarding ones already read
                // before the failure.
                LOG.Info("Error while loading the language settings xml; using defualt language", Ex);
                DEFUALT_LANG = "en";
                DEFUALT_LANGCOUNTRYCODE = "en-GB";
                DEFUALT_ENCODING = "windows-1252";
            }
        }

    }
    #endregion


}
