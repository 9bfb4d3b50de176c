// Stand-in for Lucene.Net 1.4 Lucene.Net.Documents.Document and Field (see Lucene.Net.csproj), turned into 4.8
// documents for indexing and read back from 4.8 stored fields.
extern alias L48;
using System.Collections;
using L48Documents = L48::Lucene.Net.Documents;

namespace Lucene.Net.Documents
{
    /// <summary>
    /// Holds fields in a list and converts both ways: To48 builds a 4.8 document field by field,
    /// carrying each field's flags and any boost other than 1, while From48 rebuilds a document
    /// from stored fields and marks every field stored only, whatever its flags were.
    /// </summary>
    public sealed class Document
    {
        private readonly ArrayList fields = new ArrayList();

        public void Add(Field field)
        {
            fields.Add(field);
        }

        /// <summary>The value of the first field of that name, or null.</summary>
        public string Get(string name)
        {
            foreach (Field field in fields)
            {
                if (field.Name == name)
                    return field.Value;
            }
            return null;
        }

        internal L48Documents.Document To48()
        {
            L48Documents.Document doc = new L48Documents.Document();
            foreach (Field field in fields)
                doc.Add(field.To48());
            return doc;
        }

        internal static Document From48(L48Documents.Document stored)
        {
            Document doc = new Document();
            foreach (L48::Lucene.Net.Index.IIndexableField field in stored.Fields)
                doc.Add(new Field(field.Name, field.GetStringValue(), true, false, false, false));
            return doc;
        }
    }

    public sealed class Field
    {
        internal readonly string Name;
        internal readonly string Value;
        private readonly L48Documents.FieldType type;
        private float boost = 1.0f;

        public Field(string name, string value, bool store, bool index, bool token, bool storeTermVector)
        {
            Name = name;
            Value = value;
            type = new L48Documents.FieldType();
            type.IsStored = store;
            type.IsIndexed = index;
            type.IsTokenized = token;
            type.StoreTermVectors = storeTermVector;
            type.Freeze();
        }

        /// <summary>Stored, indexed and tokenized.</summary>
        public static Field Text(string name, string value)
        {
            return new Field(name, value, true, true, true, false);
        }

        /// <summary>Stored only.</summary>
        public static Field UnIndexed(string name, string value)
        {
            return new Field(name, value, true, false, false, false);
        }

        public void SetBoost(float boost)
        {
            this.boost = boost;
        }

        internal L48Documents.Field To48()
        {
            L48Documents.Field field = new L48Documents.Field(Name, Value, type);
            if (boost != 1.0f)
                field.Boost = boost;
            return field;
        }
    }
}
