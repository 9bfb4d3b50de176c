namespace SylaRio
{
	/// <summary>
	/// What TaskScheduler calls on the control's thread at each interval.
	/// </summary>
	public delegate void SchedulerEventDelegate();
}
