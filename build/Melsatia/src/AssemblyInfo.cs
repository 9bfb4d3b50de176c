using System.Runtime.CompilerServices;

// The tests open a second MetaDataStore over the same db.xml.
[assembly: InternalsVisibleTo("Melsatia.Tests")]
