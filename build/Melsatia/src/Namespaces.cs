// Namespaces that files of the first commit import with a using directive but take no type from.
namespace Melsatia.Cache { }
namespace Melsatia.Logging { }
namespace Melsatia.ErrorCodes { }
namespace Melsatia.ExceptionHandling { }
namespace Melsatia.Common { }
namespace System.AirTightServices.BMSInterface { }
