using SylaRio;

namespace Melsatia.Configuration
{
	/// <summary>
	/// The client's configured addresses.
	/// </summary>
	public class ConfigurationManager
	{
		/// <summary>
		/// The update server a subscription uses when it names none: the address the update
		/// service is configured with (Config.xml's updateserverurl), empty when there is none.
		/// </summary>
		public static string GetUpdateServer()
		{
			string url = new MelsatiaYmlService().Url;
			return url == null ? string.Empty : url;
		}
	}
}
