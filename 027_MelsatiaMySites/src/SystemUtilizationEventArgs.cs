using System;

namespace Melsatia.SystemInfo
{
	/// <summary>
	/// Tells which watch (by its event id) crossed its CPU or network limit.
	/// </summary>
	public class SystemUtilizationEventArgs : EventArgs
	{
		private readonly int eventId;

		public SystemUtilizationEventArgs(int eventId)
		{
			this.eventId = eventId;
		}

		public int EventID
		{
			get { return eventId; }
		}
	}
}
