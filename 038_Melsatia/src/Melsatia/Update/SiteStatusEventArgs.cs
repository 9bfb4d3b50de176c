using System;

namespace Melsatia.Update
{
	/// <summary>
	/// provide information about the site update status
	/// </summary>
	public class SiteStatusMsgState : SylaRio.MessageStateImpl
	{
		public enum SiteStateEnum
		{
			/// <summary>
			/// Values are implicit, so CANCELLING is 0, the default value.
			/// </summary>
			CANCELLING, //cancelling the download
			CANCELLED, //download cancelled ready to go
            LOWSTORAGE, //Low Storage
			DONE,       
			ERROR
		}

		public readonly SiteStateEnum	State;
		public readonly string		SiteName;
        public readonly UpdateType  Type;

		public SiteStatusMsgState(SiteStateEnum state)
		{
			// The short form gives an empty SiteName and the NEWSITE type.
			this.State=state;
			this.SiteName=string.Empty;
            this.Type = UpdateType.NEWSITE;
		}
        public SiteStatusMsgState(SiteStateEnum state, string siteName, UpdateType type)
        {
            this.State = state;
            this.SiteName = siteName;
            this.Type = type;
        }
	}
}
