// Namespaces that 001's and 027's files import with a using directive but take no type from.
namespace Melsatia.Crawler { }
namespace Melsatia.PackageUpdate { }
namespace Melsatia.ContentStore { }
namespace Melsatia.Indexing { }
namespace Melsatia.LanguageSettings { }
namespace Melsatia.ObjectCreator { }
namespace HTML { }
