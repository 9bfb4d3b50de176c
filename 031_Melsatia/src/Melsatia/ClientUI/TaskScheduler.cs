/*
 * Loops forever as a BackgroundWorker DoWork handler, sleeping a fixed interval and then running a
 * delegate on a control's UI thread through Control.Invoke.
 */
namespace Melsatia.ClientUI
{
	using System.ComponentModel;
	using System.Threading;
	using System.Windows.Forms;
	
	using SylaRio;
	
	public class TaskScheduler
	{
		public TaskScheduler() {}
		
		public void StartScheduler(object sender, DoWorkEventArgs doWorkArgs)
		{
			// The argument must be a three-element array: the control, a SchedulerEventDelegate,
			// and the interval in milliseconds as a boxed int.
			object[] objArrArguments = (object[])doWorkArgs.Argument;
			Control controlTypeToUpdate = (Control)objArrArguments[0];
			
			m_dlgtSchedulerEventDelegate = (SchedulerEventDelegate) objArrArguments[1];
			int scheduleInMilliseconds = (int)objArrArguments[2];
			
			for(;;)
			{
				Thread.Sleep(scheduleInMilliseconds);
				if (controlTypeToUpdate.InvokeRequired)
				{
					controlTypeToUpdate.Invoke(m_dlgtSchedulerEventDelegate);
				}
			}
		}
		
		public void OnScheduledInvoke(object sender, RunWorkerCompletedEventArgs completedArgs)
		{
			
		}
		
		private SchedulerEventDelegate m_dlgtSchedulerEventDelegate;
		
	}
}
