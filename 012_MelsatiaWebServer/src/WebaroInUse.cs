/*
 * Declares MelsatiaInUse, a delegate that takes no arguments and returns nothing.
 */
using Melsatia.Settings ; 
using Melsatia.WebServer;
using Melsatia.WebServer.Websites;
using Melsatia.Store;
using Melsatia.Globalization;
using Melsatia.Utilities;
using SylaRio;
using Melsatia.Diagnostics;

namespace Melsatia.WebServer
{
	public delegate void MelsatiaInUse();
}
