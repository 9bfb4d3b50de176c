using System;
using System.Collections;
using System.IO;
using System.Xml;

using Melsatia.LanguageSetting;

namespace Melsatia.Utilities
{
	/// <summary>
	/// The languages Melsatia's pages come in, from SupportedLanguages.xml (one Language element per
	/// language: LanguageCountryCode, LanguageName, English) and the update server's Languages.txt.
	/// </summary>
	public class LanguageList
	{
		private const string SUPPORTED_LANGUAGES_XML = "SupportedLanguages.xml";

		/// <summary>
		/// The SupportedLanguages.xml in force: the one language downloads keep under the data
		/// folder, else the one installed beside the program.
		/// </summary>
		public static string GetCurrentLangSupportFile()
		{
			string downloaded = Path.Combine(Path.Combine(Path.Combine(DataPath.Instance.GetDataPath(), "Melsatia"),
				LanguageConstants.LANGUAGE_RESOURCES), SUPPORTED_LANGUAGES_XML);
			if (File.Exists(downloaded))
				return downloaded;
			return Path.Combine(LanguageConstants.DEFUALT_LANGUAGE_RESOURCES_FOLDER, SUPPORTED_LANGUAGES_XML);
		}

		/// <summary>
		/// Culture code to English name, in the file's order; English alone when the file cannot be
		/// read.
		/// </summary>
		private static ArrayList Read()
		{
			ArrayList languages = new ArrayList();
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.Load(GetCurrentLangSupportFile());
				foreach (XmlNode node in doc.SelectNodes("/SupportedLanguages/Language"))
				{
					XmlNode code = node.SelectSingleNode("LanguageCountryCode");
					XmlNode name = node.SelectSingleNode("English") ?? node.SelectSingleNode("LanguageName");
					if (code != null && name != null)
						languages.Add(new DictionaryEntry(code.InnerText.Trim(), name.InnerText.Trim()));
				}
			}
			catch (Exception)
			{
				languages.Clear();
			}
			// then the others the update server offers (UpgradeManager.GetLanguagesFile: "code<tab>name" lines)
			string offered = Path.Combine(Path.Combine(DataPath.Instance.GetDataPath(), "Melsatia"), Melsatia.Installer.UpgradeManager.LANGUAGES_FILE);
			foreach (string line in File.Exists(offered) ? File.ReadAllLines(offered) : new string[0])
			{
				string[] language = line.Split('\t');
				if (language.Length == 2 && getNameFromCultureInfo(languages, language[0]) == null)
					languages.Add(new DictionaryEntry(language[0].Trim(), language[1].Trim()));
			}
			if (languages.Count == 0)
				languages.Add(new DictionaryEntry(LanguageConstants.DEFUALT_LANGCOUNTRYCODE, "English"));
			return languages;
		}

		/// <summary>
		/// The English name of a culture code ("en-GB" gives "English"); the code itself when the
		/// list does not have it.
		/// </summary>
		public static string getNameFromCultureInfo(string cultureInfo)
		{
			return getNameFromCultureInfo(Read(), cultureInfo) ?? cultureInfo;
		}

		private static string getNameFromCultureInfo(ArrayList languages, string cultureInfo)
		{
			foreach (DictionaryEntry language in languages)
			{
				if (string.Equals((string)language.Key, cultureInfo, StringComparison.OrdinalIgnoreCase))
					return (string)language.Value;
			}
			return null;
		}

		/// <summary>
		/// The culture code of a language name or code from the list; the default culture for
		/// anything else.
		/// </summary>
		public static string getCultureInfoFromName(string name)
		{
			foreach (DictionaryEntry language in Read())
			{
				if (string.Equals((string)language.Value, name, StringComparison.OrdinalIgnoreCase)
					|| string.Equals((string)language.Key, name, StringComparison.OrdinalIgnoreCase))
					return (string)language.Key;
			}
			return LanguageConstants.DEFUALT_LANGCOUNTRYCODE;
		}

		/// <summary>
		/// The names of the languages, separated by ';'.
		/// </summary>
		public static string getLanguageList()
		{
			ArrayList names = new ArrayList();
			foreach (DictionaryEntry language in Read())
				names.Add(language.Value);
			return string.Join(";", (string[])names.ToArray(typeof(string)));
		}
	}
}
