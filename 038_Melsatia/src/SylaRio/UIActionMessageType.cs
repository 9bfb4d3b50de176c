namespace SylaRio
{
	/// <summary>
	/// What the user asks of the update managers from the status window (messages of
	/// "Melsatia.StatusWindow"); numbered after PredefinedMessages and MiscMessageType.
	/// </summary>
	public enum UIActionMessageType
	{
		CancelUpdate = 2048,
		CancelMySiteUpdate
	}
}
