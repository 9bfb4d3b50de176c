using System;
using System.Collections;
using System.Xml;
using System.IO;
using System.Text;
using Melsatia.Store;
using Melsatia.Configuration;
using Melsatia.Users;
using Melsatia.XMLStore;

namespace AccessLucene.ReadLanguages
{
	/// <summary>
	/// This class reads all <c>language</c> configuration to
	/// find all languages  present in Melsatia
	/// </summary>
	public class ReadLanguage
	{
		private const string LANGUAGE_XML= "language.xml";
		private const string DEFAULT_LANGUAGE = "en";
		private Hashtable allLanguages = null;
		private Package excludePackage = null;
		/// <summary>
		/// This constructor read all <b>language</b> configuration in all packages
		/// </summary>
		public ReadLanguage()
		{
			this.Readpackage();
		}

		private void Readpackage()
		{
			allLanguages=new Hashtable();
			MetaDataStore instance = MetaDataStore.Instance;
			User user = instance.GetTheUser();
			IStore store = instance.GetLocalStore();
			// A local store takes precedence; only when none exists are all of the current user's
			// stores searched.
			IStore[] allStores = (store == null ? instance.GetUserStores(user.Name) : new IStore[] {store});
			string content,strLanguage;
			if (allStores != null)
				foreach (IStore st in allStores)
				{
					Package[] packages = st.getPackages();
					foreach (Package package in packages)
					{
						//You will have to exclude one package from search.
						if (excludePackage == null || !package.Number.Equals(excludePackage.Number))
						{
							content = package.DataPath;
							strLanguage = ReadConfiguration(content);
							AddLanguage(strLanguage);
						}
					}
				}
		}
		/// <summary>
		/// This constructor is for excluding on package from the list packages
		/// </summary>
		/// <param name="excludePackage">Package to be excluded from list of packages</param>
		public ReadLanguage(Package excludePackage)
		{
			this.excludePackage = excludePackage;
			this.Readpackage();
			// The exclusion applies only while this constructor reads the packages; it is not kept
			// afterwards.
			this.excludePackage = null;
		}
		/// <summary>
		/// This constructor accepts all the packages to be used for inistalising the language 
		/// </summary>
		/// <param name="packages">packages to be considered while gathering language details</param>
		public ReadLanguage(Package[] packages)
		{
			allLanguages=new Hashtable();

			string content,strLanguage;
			foreach(Package package in packages)
			{
				// excludePackage is always null in this constructor, so every package passed in is
				// read.
				if(excludePackage==null || !package.Number.Equals(excludePackage.Number))
				{
					content=package.DataPath;
					strLanguage = this.ReadConfiguration(content);
					AddLanguage(strLanguage);
				}
			}
		}
		/// <summary>
		/// This method will seperate the languages from larger set of string 
		/// and will put them in Hashtable
		/// </summary>
		/// <param name="lang">set of languages, eg: dk,en,de</param>
		private void AddLanguage(string lang)
		{
			if(lang==null || lang==string.Empty)
				return;
			// Splitting the array of languages by comma, semicolon or space
			char[] seperators = new char[] { ',', ';', ' '};
			// Consecutive separators such as ", " yield empty tokens, which the length check below
			// skips.
			string[] languages = lang.Split(seperators);
			for(int i = 0;i<languages.Length;i++)
			{
				if(languages[i].Length>=2)
				{
					// Each token is cut to its first two letters, lowercased, so "en-GB" and "EN"
					// both become "en"; tokens shorter than two characters are dropped.
					string key = languages[i].Substring(0, 2).ToLower(); 
					if(!allLanguages.ContainsKey(key))
					{
						allLanguages.Add(key, string.Empty);
					}
				}
			}
		}
		/// <summary>
		/// This method read the language configuration in package
		/// </summary>
		/// <param name="DataBaseDir"></param>
		/// <returns></returns>
		private string ReadConfiguration(string DataBaseDir)
		{
			StringBuilder ret = new StringBuilder(string.Empty);

			string languagestr = string.Empty;
			try
			{
				XmlDocument doc = new XmlDocument();
				// No external DTDs or entities are fetched while the package file is loaded.
				doc.XmlResolver = null;
				string configPath = Path.Combine(DataBaseDir, LANGUAGE_XML);
				// A package without language.xml counts as English rather than as having no
				// language.
				if(!File.Exists(configPath))
					return DEFAULT_LANGUAGE;
				doc.Load(configPath);
				XmlElement root = doc.DocumentElement;
		
				foreach(XmlNode businessNode in root.ChildNodes) 
				{
					XmlElement entry = businessNode as XmlElement;
					if(entry != null && entry.Name.Equals("language")) 
					{
						ret.Append(entry.InnerText).Append(",");
						
					}
				}
				languagestr=ret.ToString();
				// Drops the trailing comma. If the file has no language elements this call throws,
				// and the empty catch below turns that into an empty result, which AddLanguage
				// ignores.
				languagestr = languagestr.Substring(0, languagestr.Length - 1);
	
			}
			catch
			{
			}
			return languagestr;
		}
		/// <summary>
		/// This method cleans up the list
		/// </summary>
		public void Cleanup()
		{
			allLanguages.Clear();
			// After this, IsPresent and GetAllLanguages throw because the table is null.
			allLanguages = null;
		}
		/// <summary>
		/// This method checks if particular language is present
		/// </summary>
		/// <param name="lang">lang to be checked for present in list</param>
		/// <returns>true if present, false if not</returns>
		public bool IsPresent(string lang)
		{
			// The lookup is exact and case-sensitive against the two-letter lowercase keys, so
			// "EN" or "en-US" return false.
			return allLanguages.ContainsKey(lang);
		}
		/// <summary>
		/// This method return all the languages as a comma
		///  seperated string
		/// </summary>
		/// <returns> Comma seperated all the languages</returns>
		public string GetAllLanguages()
		{
			ICollection keyColl = allLanguages.Keys;
			StringBuilder ret=new StringBuilder();
			string languages=string.Empty;
			if(keyColl.Count>=1)
			{
				foreach(string key in keyColl)
				{
					ret.Append(key).Append(",");
				}
				languages=ret.ToString();
				// Removes the trailing comma; with no languages the result is an empty string. Key
				// order follows the Hashtable and is not fixed.
				languages=languages.Substring(0,languages.Length-1);
			}
			return languages;
		}
	}
}
