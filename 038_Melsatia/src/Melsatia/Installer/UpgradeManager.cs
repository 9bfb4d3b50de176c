using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using log4net;
using SylaRio;
using Melsatia.SessionManager;
using Melsatia.Utilities;

namespace Melsatia.Installer
{
	/// <summary>
	/// Fetches language packs from the update server: the list of languages it offers and the
	/// pack of one language.
	/// </summary>
	public class UpgradeManager
	{
		private static readonly ILog LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		public const string LANGUAGES_FILE = "Languages.txt";

		private bool m_u3;

		/// <summary>
		/// On a U3 (USB) install downloads stay in the install's own data folder, not in the
		/// machine's temporary folder.
		/// </summary>
		public void setU3Flag(bool u3)
		{
			m_u3 = u3;
		}

		private string DownloadFolder
		{
			get
			{
				string folder = m_u3 ? Path.Combine(DataPath.Instance.GetDataPath(), "Melsatia") : Path.GetTempPath();
				Directory.CreateDirectory(folder);
				return folder;
			}
		}

		/// <summary>
		/// Writes the server's languages to Languages.txt in the data folder, one "code name" line
		/// each (a thread start; the service wrapper's own proxy is used).
		/// </summary>
		public void GetLanguagesFile(object proxy)
		{
			Language[] languages = Languages();
			StringBuilder lines = new StringBuilder();
			foreach (Language language in languages)
			{
				lines.Append(language.id).Append('\t').Append(language.name).Append('\n');
			}
			string folder = Path.Combine(DataPath.Instance.GetDataPath(), "Melsatia");
			Directory.CreateDirectory(folder);
			File.WriteAllText(Path.Combine(folder, LANGUAGES_FILE), lines.ToString());
		}

		/// <summary>
		/// Downloads the language pack of the culture; returns the archive's path, or an empty
		/// string when the server has no pack for it.
		/// </summary>
		public string FetchLanguagePack(string culture, IWebProxy proxy)
		{
			foreach (Language language in Languages())
			{
				if (string.Compare(language.id, culture, true) == 0 && language.url != null && language.url != string.Empty)
				{
					string tarFile = Path.Combine(DownloadFolder, culture + ".tar.gz");
					using (WebClient client = new WebClient())
					{
						client.Proxy = proxy;
						client.DownloadFile(language.url, tarFile);
					}
					return tarFile;
				}
			}
			LOG.Info("The update server has no language pack for " + culture);
			return string.Empty;
		}

		private static Language[] Languages()
		{
			Language[] languages = ServiceManager.W2G.doGetSupportedLanguages(SessionService.Instance.Cookie);
			return languages == null ? new Language[0] : languages;
		}
	}
}
