namespace SylaRio
{
	/// <summary>
	/// Ids below 1024 (Utils.PredefinedMessageLimit); MiscMessageType starts at 1024 so the two do not
	/// collide.
	/// </summary>
	public enum PredefinedMessages
	{
		ActionStarted = 0,
		ActionProgress = 1,
		ActionCompleted = 2,
		ActionException = 3,
		ActionStatus = 4,
		LogAction=5,
		CancelAction = 6,
		UpdateList = 7,
		INSTR_SHOW_TRAYPOPUP2 = 8,
		INSTR_SHOW_TRAYPOPUP3 = 9
	}
}
