// Stand-in for Lucene.Net 1.4 Lucene.Net.Analysis.Standard.StandardAnalyzer (see Lucene.Net.csproj): the 4.8
// standard tokenizer, standard filter, lower-casing and the English stop words.
extern alias L48;
using System.IO;
using L48Analysis = L48::Lucene.Net.Analysis;

namespace Lucene.Net.Analysis.Standard
{
    public class StandardAnalyzer : Analyzer
    {
        public override TokenStream TokenStream(string fieldName, TextReader reader)
        {
            // Unlike the 1.4 grammar, the 4.8 Unicode word breaks split e-mail addresses and leave
            // the dots in acronyms.
            L48Analysis.TokenStream stream = new L48Analysis.Standard.StandardTokenizer(Lucene.Net.Util.Lucene48.Version, reader);
            stream = new L48Analysis.Standard.StandardFilter(Lucene.Net.Util.Lucene48.Version, stream);
            stream = new L48Analysis.Core.LowerCaseFilter(Lucene.Net.Util.Lucene48.Version, stream);
            stream = new L48Analysis.Core.StopFilter(Lucene.Net.Util.Lucene48.Version, stream, L48Analysis.Core.StopAnalyzer.ENGLISH_STOP_WORDS_SET);
            return new StreamFrom48(stream);
        }
    }
}
