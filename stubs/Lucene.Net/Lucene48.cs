// Stand-in for Lucene.Net 1.4 (see Lucene.Net.csproj): the shared links to Lucene.Net 4.8.
extern alias L48;
using System.IO;
using System.Runtime.CompilerServices;

// The project's own Lucene additions (028 LuceneNetAnalysis) build 4.8 queries through the internal links.
[assembly: InternalsVisibleTo("LuceneNetAnalysis")]

namespace Lucene.Net.Util
{
    internal static class Lucene48
    {
        internal const L48::Lucene.Net.Util.LuceneVersion Version = L48::Lucene.Net.Util.LuceneVersion.LUCENE_48;

        /// <summary>Opens an index folder on disk. The callers write Windows paths ("x\Index"), which Lucene 1.4
        /// took as they were; here the separators become the platform's.</summary>
        internal static L48::Lucene.Net.Store.FSDirectory OpenDirectory(string path)
        {
            path = path.Replace('\\', Path.DirectorySeparatorChar);
            return L48::Lucene.Net.Store.FSDirectory.Open(new DirectoryInfo(path));
        }
    }
}
