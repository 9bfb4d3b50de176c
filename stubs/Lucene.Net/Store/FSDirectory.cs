// Stand-in for Lucene.Net 1.4 Lucene.Net.Store.FSDirectory (see Lucene.Net.csproj): an index folder, held as a
// 4.8 directory.
extern alias L48;

namespace Lucene.Net.Store
{
    public class FSDirectory
    {
        internal readonly L48::Lucene.Net.Store.Directory Directory48;

        internal FSDirectory(L48::Lucene.Net.Store.Directory directory)
        {
            Directory48 = directory;
        }
    }
}
