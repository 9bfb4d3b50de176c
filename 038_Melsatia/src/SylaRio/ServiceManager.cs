using Melsatia.SessionManager;
using Melsatia.Update;

namespace SylaRio
{
	/// <summary>
	/// The client's services that talk to the update server, made and joined on first use: the
	/// service wrapper, the session, the update manager (given both) and the update scheduler.
	/// </summary>
	public class ServiceManager
	{
		private static readonly Melsatia2GoServiceWrapper w2g;

		static ServiceManager()
		{
			w2g = new Melsatia2GoServiceWrapper();
			UpdateManager.Instance.Initialize(SessionService.Instance, w2g);
		}

		public static Melsatia2GoServiceWrapper W2G
		{
			get { return w2g; }
		}

		public static ISessionService Session
		{
			get { return SessionService.Instance; }
		}

		public static UpdateManager Updates
		{
			get { return UpdateManager.Instance; }
		}

		public static UpdateScheduler Scheduler
		{
			get { return UpdateScheduler.Instance; }
		}
	}
}
