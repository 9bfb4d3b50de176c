// Namespaces the device files name in using directives and that hold nothing the device program uses
// (their classes belong to the larger program); declared here so those directives stand.
namespace Melsatia.Diagnostics { }
namespace Melsatia.Exceptions { }
namespace Melsatia.Log { }
namespace Melsatia.LuceneUtil { }
namespace MelsatiaData { }
namespace Melsatia.Monitor { }
namespace Melsatia.Search { }
namespace Melsatia.Searching { }
namespace Melsatia.SocketServer { }
namespace Melsatia.Syncing { }
namespace Melsatia.Web { }
namespace Melsatia.WebServer.Websites { }
namespace Melsatia.Util.Xml { }
namespace OpenNETCF.Text { }
