/*
 * Checks that the package store round-trips its data. Write fills a new store in a temp folder
 * with a small HTML page and 3000 zero bytes. The tests reopen it for reading and check ids,
 * content type, bytes and compression type. Other tests damage the header or a chunk marker and
 * check that this is caught. Each test writes its own folder and deletes it at the end.
 */
using System;
using System.IO;
using System.Text;
using Melsatia.PackageStore;
using Xunit;
using Store = Melsatia.PackageStore.PackageStore;

namespace PackageStore.Tests
{
    public class PackageStoreTests
    {
        /// <summary>
        /// Two items of different sizes, so a store holds more than one chunk and the second one
        /// has to be found after the first.
        /// </summary>
        static readonly byte[][] Items = { Encoding.UTF8.GetBytes("<html>first page</html>"), new byte[3000] };

        // Writes the items with addFile and closes; returns the store folder and the ids given back.
        static string Write(Store.PACKAGETYPE type, Store.COMPRESSIONTYPE comp, out string[] ids)
        {
            string dir = Path.Combine(Path.GetTempPath(), "ps-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var store = Store.CreatePackageStore(dir, Store.TYPE.HTML, type, comp, Store.ACCESS.WRITE);
            ids = new string[Items.Length];
            for (int i = 0; i < Items.Length; i++)
                ids[i] = store.addFile("text/html", Items[i]);
            Assert.True(store.close());
            return dir;
        }

        // A store written with addFile reopens with ACCESS.READ (type taken from its header) and
        // gives back the same ids and bytes, raw and GZip-compressed.
        [Theory]
        [InlineData(Store.PACKAGETYPE.Raw, Store.COMPRESSIONTYPE.None)]
        [InlineData(Store.PACKAGETYPE.Compressed, Store.COMPRESSIONTYPE.GZip)]
        public void WrittenStoreReadsBack(Store.PACKAGETYPE type, Store.COMPRESSIONTYPE comp)
        {
            string[] ids;
            string dir = Write(type, comp, out ids);
            var store = Store.CreatePackageStore(dir, Store.TYPE.HTML, Store.ACCESS.READ);
            Assert.Equal(comp, store.getCompressionType());
            // AllFileIDs must list the ids in the same order they were added.
            Assert.Equal(ids, store.AllFileIDs.ToArray());
            for (int i = 0; i < ids.Length; i++)
            {
                PackageStoreContent c = store.getContent(ids[i]);
                Assert.Equal("text/html", c.getContentType());
                Assert.Equal(Items[i], c.getContent());
            }
            store.close();
            Directory.Delete(dir, true);
        }

        [Fact]
        public void CorruptHeaderIsRefused()
        {
            string[] ids;
            string dir = Write(Store.PACKAGETYPE.Raw, Store.COMPRESSIONTYPE.None, out ids);
            string header = Path.Combine(dir, "Melsatia_Store_Header_html");
            // Three bytes overwrite the header, so opening the store for reading must fail.
            File.WriteAllBytes(header, new byte[3]);
            Assert.Throws<PackageStoreException>(() => Store.CreatePackageStore(dir, Store.TYPE.HTML, Store.ACCESS.READ));
            File.Delete(header);
            // With the header file deleted, calling the constructor directly must also throw.
            Assert.Throws<PackageStoreException>(() => new Store(dir, Store.TYPE.HTML, Store.ACCESS.READ));
            Directory.Delete(dir, true);
        }

        // A chunk whose leading "##" marker is overwritten reads back as null, not as wrong bytes.
        [Fact]
        public void DamagedChunkMarkerGivesNull()
        {
            string[] ids;
            string dir = Write(Store.PACKAGETYPE.Raw, Store.COMPRESSIONTYPE.None, out ids);
            string frag = Path.Combine(dir, "Melsatia_Store_html_0");
            byte[] data = File.ReadAllBytes(frag);
            // getOffset gives where the item's data starts in the fragment file, so the byte just
            // before it is the last character of the marker.
            data[Store.getOffset(ids[0]) - 1] = (byte)'x';
            File.WriteAllBytes(frag, data);
            var store = Store.CreatePackageStore(dir, Store.TYPE.HTML, Store.ACCESS.READ);
            Assert.Null(store.getContent(ids[0]));
            // The second item still reads back, so a damaged marker affects only its own chunk.
            Assert.Equal(Items[1], store.getContent(ids[1]).getContent());
            store.close();
            Directory.Delete(dir, true);
        }
    }
}
