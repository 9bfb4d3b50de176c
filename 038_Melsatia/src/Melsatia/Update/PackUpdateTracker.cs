/*
 * Records the timing, size and outcome of one pack update and of each package in it, then wraps
 * them as a log message. Reset must run before the per-package calls, because it creates the
 * package list. PackUpdateStarted and PackUpdateDone record the whole pack. PackageUpdateStarted
 * and PackageUpdateDone record each package, and their list edits are locked on obj.
 * GetPackUpdateMsg then puts the totals and the list into a PackUpdateMessageState.
 */
using System;
using System.Collections;

namespace Melsatia.Update
{
	/// <summary>
	/// Summary description for PackUpdateTracker.
	/// </summary>
	internal class PackUpdateTracker
	{
		private string subId;
		private bool success;
		private long totalbytes;
		private long starttime;
		private long endtime;
		private string message;
		private ArrayList packages;
		private bool packAdded;
		private object obj;

		internal PackUpdateTracker()
		{
			obj = new object();
		}

		/// <summary>
		/// PackAdded keeps its value across Reset.
		/// </summary>
		public void Reset()
		{
			this.subId ="";
			this.totalbytes=0;
			this.starttime =0;
			this.endtime = 0;
			this.message = "";
			this.success = false;
			this.packages = new ArrayList();
		}

		public void PackUpdateStarted(long starttime, string subId)
		{
			this.starttime = starttime;
			this.subId = subId;
		}

		public void PackUpdateDone(long endtime, bool success, long totalbytes, string message)
		{
			this.endtime = endtime;
			this.success = success;
			this.totalbytes = totalbytes;
			this.message = message;
		}
		
		/// <summary>
		/// IndexOf relies on PackageUpdateDetails.Equals, which matches on number and url, so a
		/// repeated start for the same package replaces its record instead of adding a second one.
		/// </summary>
		public void PackageUpdateStarted(PackageUpdateDetails packagekey)
		{
			int index =-1;
			lock(obj)
			{
				if((index = this.packages.IndexOf(packagekey))<0)
				{
					this.packages.Add(packagekey);
				}
				else
				{
					this.packages[index] = packagekey;
				}
			}
		}

		public void PackageUpdateDone(PackageUpdateDetails packagekey)
		{
			int index = 1;
			lock(obj)
			{
				if((index = this.packages.IndexOf(packagekey))<0)
				{
					this.packages.Add(packagekey);
				}
				else
				{
					// A done record carries only its end time, so the start time is copied from
					// the earlier started record before replacing it. A done call without a prior
					// start is added with startTime 0.
					PackageUpdateDetails pkt = this.packages[index] as PackageUpdateDetails;
					packagekey.startTime = pkt.startTime;
					this.packages[index] = packagekey;
				}
			}
		}

		public SylaRio.MessageImpl GetPackUpdateMsg()
		{
			// Pack duration is endtime minus starttime, and starttime is also sent as the
			// timestamp; for example, start 2000 and end 9000 give "7000".
			long time = (this.endtime - this.starttime);
			// The tracker's own list is passed, not a copy. A later Reset gives the tracker a new
			// list and leaves this message's list unchanged.
			PackUpdateMessageState msg = new PackUpdateMessageState(this.subId,
				time.ToString(), this.starttime.ToString(), 
				this.success, this.message, this.totalbytes,this.packages, this.packAdded);
			// Tagged with the source name and the LogAction message code.
			SylaRio.MessageImpl msgImpl =	new SylaRio.MessageImpl("Melsatia.PackUpdateManager",
				System.Convert.ToInt32(SylaRio.PredefinedMessages.LogAction)
				);
			msgImpl.Description="Tracking pack update message";
			msgImpl.State=msg;
			return msgImpl;
		
		}

		public bool PackAdded
		{
			get
			{
				return this.packAdded;
			}
			set
			{
				this.packAdded = value;
			}
		}
	}
}
