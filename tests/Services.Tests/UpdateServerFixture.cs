using System;
using System.IO;
using System.Text;
using System.Threading;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using Melsatia.MySites;
using Melsatia.Settings;
using Melsatia.XMLStore;
using Melsatia.Update;
using Melsatia.Utilities;
using Melsatia.Tests;
using Tests.Shared;
using Xunit;

namespace Services.Tests
{
	/// <summary>
	/// The update server stand-in on a free loopback port, serving a folder made here: a few pages
	/// under site/, crawled by My Sites (027) into a package store and index and tarred into
	/// packs/harbour_package.tar.gz the way PackageManager.AddPackage unpacks it, and an empty catalog
	/// (the stand-in reads it on every request).
	/// </summary>
	public class UpdateServerFixture : CoreEnvironment, IDisposable
	{
		public readonly UpdateServer.Server Server;
		public readonly string Folder;

		public UpdateServerFixture()
		{
			Folder = TempFolder();
			Server = new UpdateServer.Server(TestSetup.FreePort(), Folder);
			Server.Start();

			string site = Path.Combine(Folder, "site");
			Directory.CreateDirectory(site);
			File.WriteAllText(Path.Combine(site, "index.html"), "<html><head><title>Harbour</title></head><body><p>Lighthouse notes.</p><a href=\"b.html\">Beacon</a></body></html>");
			File.WriteAllText(Path.Combine(site, "b.html"), "<html><head><title>Beacon Tower</title></head><body><p>Quartz pebbles.</p></body></html>");
			MelsatiaAppSettingArgs args = MetaDataStore.Instance.GetMelsatiaAppSettings();
			args.Language = "en";
			args.LanguageCultureInfo = "en-GB";
			Assert.True(MetaDataStore.Instance.SetMelsatiaAppSettings(args));
			MySitesManager.RegisterService();
			string url = "http://127.0.0.1:" + new Uri(Server.ServiceUrl).Port + "/files/site/index.html";
			Site harbour = new Site();
			harbour.Name = "Harbour";
			harbour.SiteURL = url;
			harbour.DisplayUrl = url;
			harbour.Id = Utils.GenerateSiteId(url);
			harbour.SiteLinkLevel = 2;
			harbour.SiteFilterType = FILTER_TYPE.SUB_DOMAIN;
			MySitesManager crawler = new MySitesManager(UpdateType.Manual);
			string chunk;
			int pages;
			long bytes;
			crawler.InitFrontierAndStartUpdate(new Site[] { harbour }, 4000, out chunk, out pages, out bytes);
			Assert.Equal(2, pages);
			Directory.CreateDirectory(Path.Combine(Folder, "packs"));
			Tar(crawler.PackagePath, Path.Combine(Folder, "packs/harbour_package.tar.gz"));
			crawler.Close();

			File.WriteAllText(Path.Combine(Folder, "catalog.xml"), "<catalog/>");
		}

		/// <summary>
		/// A tar.gz of the folder's contents (PackageStore/, Index/) at the archive's top.
		/// </summary>
		private static void Tar(string folder, string archive)
		{
			using (Stream output = new GZipOutputStream(File.Create(archive)))
			using (TarArchive tar = TarArchive.CreateOutputTarArchive(output, Encoding.UTF8))
			{
				tar.RootPath = folder.Replace('\\', '/').TrimEnd('/');
				foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
				{
					TarEntry entry = TarEntry.CreateEntryFromFile(file);
					entry.Name = file.Substring(folder.TrimEnd('/').Length + 1).Replace('\\', '/');
					tar.WriteEntry(entry, false);
				}
			}
		}

		/// <summary>
		/// The update services the tests started (their threads would keep the process alive).
		/// </summary>
		public new void Dispose()
		{
			UpdateManager.Instance.Stop();
			Server.Stop();
			base.Dispose();
		}
	}
}
