using System;
using System.IO;

using Melsatia.Globalization;
using Melsatia.LanguageSetting;
using Melsatia.Settings;
using Melsatia.XMLStore;
using Xunit;

namespace Melsatia.Tests
{
	public class LanguageTests : CoreEnvironment
	{
		private static void KeepLanguage(string language, string culture)
		{
			MelsatiaAppSettingArgs args = MetaDataStore.Instance.GetMelsatiaAppSettings();
			args.Language = language;
			args.LanguageCultureInfo = culture;
			Assert.True(MetaDataStore.Instance.SetMelsatiaAppSettings(args));
			LanguageOptions.refreshResource();
		}

		[Fact]
		public void LanguageOptionsGivesTheLanguageKeptInTheDatabase()
		{
			string french = Path.Combine(Path.Combine(Path.Combine(DataFolder, "Melsatia"), "LanguageResources"), "fr-FR");
			Directory.CreateDirectory(french);
			File.WriteAllText(Path.Combine(french, "ListOfFiles.xml"), "<ListOfFiles></ListOfFiles>");
			try
			{
				KeepLanguage("fr", "fr-FR");
				Assert.Equal("fr-FR", LanguageOptions.GetLanguageCountryCode());
				Assert.Equal("fr", LanguageOptions.GetLanguage());
				Assert.Equal(french, LanguageOptions.GetLanguageResourceDir());
			}
			finally
			{
				KeepLanguage("en", "en-GB");
			}
		}

		[Fact]
		public void ResourceGivesTheEnglishTextOfAnId()
		{
			KeepLanguage("en", "en-GB");
			Resource.Instance.FreeResources();
			Assert.Equal("Home", Resource.Instance.GetString("NVMenu_Home"));
			Assert.Equal("Results 1 - 10 of 20 for news",
				string.Format(Resource.Instance.GetString("SearchResults", Resource.Instance.CurrentCulture), 1, 10, 20, "news"));
		}
	}
}
