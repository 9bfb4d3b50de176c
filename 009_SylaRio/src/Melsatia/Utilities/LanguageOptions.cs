/*
 * Holds the device's current language, culture code and resource encoding in static fields, loaded
 * lazily from an XML settings file under the program folder. Each getter takes lockObject and
 * calls ReadLanguageSetting on first use, or after refreshResource clears Initiaized. Both
 * updateLanguageInformation overloads set the fields and rewrite the file through
 * SaveLanguageSetting. ReadLanguageSetting falls back to the single-argument overload with the
 * default culture when the file is missing or fails to load. GetNameFromCulture separately loads
 * and caches a culture-to-name table from a second XML file.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Collections;
using log4net;

namespace Melsatia.Utilities
{
	public class LanguageOptions
	{
		//[static members and classes]	
		public static string CurrentLanguageCountrtyCode = DEFUALT_LANGCOUNTRYCODE;
		/// <summary>
		/// Public and writable, so code that reads the field directly skips the lazy load that
		/// GetLanguage performs.
		/// </summary>
		public static string CurrentLanguage = DEFUALT_LANG;
		//the encoding used for language pack resources 
		//windows-1256 for Arabic, windows-1252 for latin chars, etc.
		public static string CurrentEncoding = DEFUALT_ENCODING; 
		/// <summary>
		/// Guards the three fields and Initiaized inside the getters and update methods.
		/// ReadLanguageSetting and SaveLanguageSetting take no lock of their own.
		/// </summary>
		static private object lockObject = new object();
		/// <summary>
		/// Set true by the update overloads and by the getters after a read. Only refreshResource
		/// sets it back to false.
		/// </summary>
		public static bool Initiaized = false;
		private static readonly ILog LOG = LogManager.GetLogger(typeof(LanguageOptions));

		public const string DEFUALT_LANG = "en";
		public const string DEFUALT_LANGCOUNTRYCODE = "en-GB";
		public const string DEFUALT_ENCODING = "windows-1252";
		
		private const string CALRONIX = "CalroNix";
		private const string LANGUAGE_RESOURCES = "LanguageResources";
		private const string LANGUAGE_XML = "DeviceLanguage.xml";
        private const string SUPPORT_LANGUAGES_FILE_NAME = "SupportedLanguages.xml";
        /// <summary>
        /// Filled on the first GetNameFromCulture call and kept for the rest of the process.
        /// </summary>
        private static Hashtable SupportedLanguagesList = null;

		/// <summary>
		/// Copies the text of the root's language, languageculture and languageencoding children
		/// into the fields, comparing element names in lower case. Any element left out keeps its
		/// current value. A missing file or any exception resets to the default culture, which also
		/// writes a new settings file.
		/// </summary>
		public static void ReadLanguageSetting()
		{
			try
			{
				XmlDocument doc = new XmlDocument();
				// With no resolver, Load does not fetch external entities or DTDs.
				doc.XmlResolver = null;
				string prgDir = System.IO.Path.Combine(Utils.GetProgramFilesPathOnDevice(), CALRONIX);
				string languageSettinsPath = System.IO.Path.Combine(prgDir, LANGUAGE_XML);
				if(!System.IO.File.Exists(languageSettinsPath))
				{
					// This may run while a getter already holds lockObject. A C# lock can be
					// re-entered by the same thread, so it does not block.
					updateLanguageInformation(DEFUALT_LANGCOUNTRYCODE);
					return;
				}
				doc.Load(languageSettinsPath);
				XmlElement root = doc.DocumentElement;
				foreach(XmlNode node in root.ChildNodes)
				{
					XmlElement element = node as XmlElement;
					if(element != null)
					{
						if(element.Name.ToLower().Equals("language"))
						{
							CurrentLanguage = element.InnerText;
						}
						else if(element.Name.ToLower().Equals("languageculture"))
						{
							CurrentLanguageCountrtyCode = element.InnerText;
						}
						else if(element.Name.ToLower().Equals("languageencoding"))
						{
							CurrentEncoding = element.InnerText;
						}
					}
				}
			}
			catch(Exception ex)
			{
				LOG.Error("Error while loading the language settings xml; using defualt language", ex);
				updateLanguageInformation(DEFUALT_LANGCOUNTRYCODE);
			}
		}
		
		/// <summary>
		/// Stores the three values exactly as given, then persists them.
		/// </summary>
		public static void updateLanguageInformation(string Language, string LanguageCountryCode, string Encoding)
		{
			lock(lockObject)
			{
				CurrentLanguage = Language;
				CurrentLanguageCountrtyCode = LanguageCountryCode;
				CurrentEncoding = Encoding;
				Initiaized = true;
				SaveLanguageSetting();
			}
		}
		
		public static void updateLanguageInformation(string LanguageCountryCode)
		{
			lock(lockObject)
			{
				// Takes the first two characters in lower case, so "en-GB" yields "en". A code
				// shorter than two characters makes Substring throw ArgumentOutOfRangeException.
				CurrentLanguage = LanguageCountryCode.Substring(0,2).ToLower();
				CurrentLanguageCountrtyCode = LanguageCountryCode;
				CurrentEncoding = Utils.GetDefualtLanguageEncoding(LanguageCountryCode);
				Initiaized = true;
				SaveLanguageSetting();
			}
		}
		
		public static string GetLanguage()
		{
			lock(lockObject)
			{
				if(!Initiaized)
				{
					ReadLanguageSetting();
					// Covers the path where the file was read successfully, since
					// ReadLanguageSetting sets Initiaized only when it falls back to the default.
					Initiaized = true;
				}
				return CurrentLanguage;
			}
		}

		public static string GetLanguageCountryCode()
		{
			lock(lockObject)
			{
				if(!Initiaized)
				{
					ReadLanguageSetting();
					Initiaized = true;
				}
				return CurrentLanguageCountrtyCode;
			}
		}
		
		public static string GetEncoding()
		{
			lock(lockObject)
			{
				if(!Initiaized)
				{
					ReadLanguageSetting();
					Initiaized = true;
				}
				return CurrentEncoding;
			}
		}
		
		/// <summary>
		/// Forces the next getter call to re-read the file. The fields keep their current values
		/// until then.
		/// </summary>
		public static void refreshResource()
		{
			lock(lockObject)
			{
				Initiaized = false;
			}
		}
		
		/// <summary>
		/// Writes the same element names that ReadLanguageSetting looks for, as UTF-8.
		/// FileMode.Create replaces any existing file. Failures are only logged.
		/// </summary>
		public static void SaveLanguageSetting()
		{
			try
			{
				StringBuilder sbSettings = new StringBuilder();
				sbSettings.Append("<languageinformation>");
				sbSettings.Append("<language>" + CurrentLanguage + "</language>");
				sbSettings.Append("<languageculture>" + CurrentLanguageCountrtyCode + "</languageculture>");
				sbSettings.Append("<languageencoding>" + CurrentEncoding + "</languageencoding>");
				sbSettings.Append("</languageinformation>");
				string prgDir = System.IO.Path.Combine(Utils.GetProgramFilesPathOnDevice(), CALRONIX);
				string languageSettinsPath = System.IO.Path.Combine(prgDir, LANGUAGE_XML);
				FileStream fs = new FileStream(languageSettinsPath, FileMode.Create, FileAccess.Write);
				byte[] br = Encoding.UTF8.GetBytes(sbSettings.ToString());
				fs.Write(br, 0, br.Length);
				fs.Close();
			}
			catch(Exception ex)
			{
				LOG.Error("Error while saving the language settings xml;", ex);
			}
		}

		/// <summary>
		/// Looks up the English name from the cached table, which is built with isEnglishName true.
		/// Returns an empty string when the culture is not listed.
		/// </summary>
		public static string GetNameFromCulture(string LanguageCulture)
		{
			if (SupportedLanguagesList == null)
			{
				string prgDir = System.IO.Path.Combine(Utils.GetProgramFilesPathOnDevice(), CALRONIX);
				string languageFolder = System.IO.Path.Combine(prgDir, LANGUAGE_RESOURCES);
                string SupportedLanguagesXml = System.IO.Path.Combine(languageFolder, SUPPORT_LANGUAGES_FILE_NAME);
                SupportedLanguagesList = readLanguageList(SupportedLanguagesXml, true);
			}

            if (SupportedLanguagesList.ContainsKey(LanguageCulture))
                return (string)SupportedLanguagesList[LanguageCulture];

			return string.Empty;
		}

        /// <summary>
        /// Each language element adds one entry when its languagecountrycode and the chosen name
        /// child (english when isEnglishName is true, else languagename) are both non-empty after
        /// trimming. A missing file yields only en-GB → "English". Any exception, including a
        /// duplicate country code making Hashtable.Add throw, clears the table and leaves just that
        /// default.
        /// </summary>
        public static Hashtable readLanguageList(String SupportedLanguagesXml, bool isEnglishName)
        {
            Hashtable languageList = new Hashtable();
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                if (!File.Exists(SupportedLanguagesXml))
                {
                    languageList.Add(DEFUALT_LANGCOUNTRYCODE, "English");
                    return languageList;
                }
                doc.Load(SupportedLanguagesXml);
                XmlElement root = doc.DocumentElement;
                foreach (XmlNode node in root.ChildNodes)
                {
                    XmlElement element = node as XmlElement;
                    if (element != null && element.Name.ToLower().Equals("language"))
                    {
                        string countrycode = String.Empty;
                        string languageName = String.Empty;
                        foreach (XmlNode chNode in element.ChildNodes)
                        {
                            XmlElement childElement = chNode as XmlElement;
                            if (childElement != null)
                            {
                                if (childElement.Name.ToLower().Equals("languagecountrycode"))
                                {
                                    countrycode = childElement.InnerText.Trim();
                                }
                                else if (!isEnglishName && childElement.Name.ToLower().Equals("languagename"))
                                {
                                    languageName = childElement.InnerText.Trim();
                                }
                                else if (isEnglishName && childElement.Name.ToLower().Equals("english"))
                                {
                                    languageName = childElement.InnerText.Trim();
                                }
                            }
                        }
                        if (!countrycode.Equals(String.Empty) && !languageName.Equals(String.Empty))
                        {
                            languageList.Add(countrycode, languageName);
                        }
                    }
                }
            }
            catch (Exception)
            {
                languageList.Clear();
                languageList.Add(DEFUALT_LANGCOUNTRYCODE, "English");
            }
            doc = null;

            return languageList;
        }
	}
}
