// Namespaces that files of 035 import with a using directive but take no type from.
namespace Melsatia.Communicator { }
namespace Melsatia.Core.Client.Store { }
namespace Melsatia.Core.Client.Subscriptions { }
namespace Melsatia.Core.UI.Browser { }
namespace Melsatia.MobileStore { }
namespace Melsatia.Subscriptions.ChannelsAndSearch { }
namespace Melsatia.Packaging { }
namespace WelraRioClientCommunicator.dsDeviceClient { }
namespace Utilities { }
namespace InstallerLib { }
namespace Melsatia.Installer { }
