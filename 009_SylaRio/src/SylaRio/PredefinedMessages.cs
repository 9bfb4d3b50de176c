namespace SylaRio
{
	/// <summary>
	/// Ids 0 to 6; MiscMessageType starts at 1024 so the two do not collide.
	/// </summary>
	public enum PredefinedMessages
	{
		ActionStarted = 0,
		ActionProgress = 1,
		ActionCompleted = 2,
		ActionException = 3,
		ActionStatus = 4,
		LogAction=5,
		CancelAction = 6
	}
}
