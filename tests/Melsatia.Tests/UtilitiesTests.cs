using System;
using System.IO;
using System.Text;

using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using Melsatia.Settings;
using Melsatia.Utilities;
using Xunit;

namespace Melsatia.Tests
{
	public class UtilitiesTests : CoreEnvironment
	{
		[Fact]
		public void DoubleEncodedTextComesBackAndCarriesNoQuerySeparators()
		{
			string text = "a b&c=d%e#f?g+h/é中";
			string encoded = UrlUtility.DoubleEncode(text);
			Assert.DoesNotContain("&", encoded);
			Assert.DoesNotContain("=", encoded);
			Assert.DoesNotContain(" ", encoded);
			Assert.Equal(text, UrlUtility.DoubleDecode(encoded));
		}

		[Fact]
		public void InflatorUnpacksATarGz()
		{
			string folder = TempFolder();
			string archive = Path.Combine(folder, "pack.tar.gz");
			byte[] content = Encoding.UTF8.GetBytes("<html>offline</html>");
			using (Stream file = File.Create(archive))
			using (TarOutputStream tar = new TarOutputStream(new GZipOutputStream(file), Encoding.UTF8))
			{
				TarEntry entry = TarEntry.CreateTarEntry("pages/index.html");
				entry.Size = content.Length;
				tar.PutNextEntry(entry);
				tar.Write(content, 0, content.Length);
				tar.CloseEntry();
			}

			string dest = Path.Combine(folder, "out");
			Assert.True(new Inflator().UnTarGz(archive, dest));
			Assert.Equal("<html>offline</html>", File.ReadAllText(Path.Combine(Path.Combine(dest, "pages"), "index.html")));
			Assert.False(new Inflator().UnTarGz(Path.Combine(folder, "missing.tar.gz"), dest));
		}

		[Fact]
		public void PersistentQKeepsItsItemsAcrossCloseAndReopen()
		{
			string folder = TempFolder();
			PersistentQ queue = new PersistentQ(folder);
			queue.Enqueue("first");
			queue.Enqueue("second");
			queue.Enqueue("third");
			Assert.Equal("first", queue.Dequeue());
			queue.Close();

			PersistentQ reopened = new PersistentQ(folder);
			Assert.Equal(2, reopened.Count);
			Assert.Equal("second", reopened.Dequeue());
			Assert.Equal("third", reopened.Dequeue());
			Assert.Null(reopened.Dequeue());
		}

		[Fact]
		public void MelsatiaSettingsReadsConfigXml()
		{
			Assert.Equal(9766, MelsatiaSettings.Instance.Port);
			Assert.Equal(20600, MelsatiaSettings.Instance.DeviceDownloadPort);
			Assert.Equal(CollapseTypes.DomainOnly, MelsatiaSettings.Instance.CollapseType);
		}
	}
}
