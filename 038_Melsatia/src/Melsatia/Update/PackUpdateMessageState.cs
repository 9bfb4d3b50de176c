/*
 * Serializable message state that turns one pack update into a delimited string for logging.
 * PackUpdateTracker.GetPackUpdateMsg builds it and attaches it to a MessageImpl. ToString writes
 * the header fields split by Utils.controla, then each package's fields split by Utils.controlc,
 * with Utils.controlb between packages. Process accepts any state and returns true.
 */
namespace Melsatia.Update
{
    using Melsatia.Utilities;
    using System;
    using System.Collections;
    using SylaRio;

	/// <summary>
	/// Summary description for PackUpdateMessageState.
	/// </summary>
	[Serializable]
	public class PackUpdateMessageState:IMessageState	
	{
		private string packId;
		private string timetaken;
		private string timestamp;
		private bool success;
		private string message;
		private long totalbytes;
		private ArrayList packages;
		private bool packAdded;

		public PackUpdateMessageState(string packId, string time, string timestamp , bool success, 
										   string message, long totalbytes, ArrayList packages,
											bool packAdded)
		{
			this.packId = packId;
			this.timetaken = time;
			this.timestamp = timestamp;
			this.success = success;
			this.message = message;
			this.totalbytes = totalbytes;
			this.packages = packages;
			this.packAdded = packAdded;
			// The key joins the literal prefix, the pack id and the timestamp, so two updates of
			// the same pack with different start times get different keys.
			this.key = "Pack Update"+packId + timestamp;
		}

		public override string ToString()
		{
			string s = "SubscriptionUpdate" + Utils.controla + "Client"+Utils.controla;
			s=s+this.packId+Utils.controla+this.timestamp+Utils.controla;
			// On success "1" is followed by an empty message field. On failure "0" is followed by
			// the message, so both cases keep the same field count.
			s = s+((success)?"1"+Utils.controla : "0"+Utils.controla+this.message)+Utils.controla;
			s=s+this.totalbytes.ToString();
			s=s+Utils.controla+this.timetaken+Utils.controla+((this.packAdded)?"1":"0")+Utils.controla;
			for(int i=0;i<this.packages.Count;i++)
			{
				PackageUpdateDetails pkgDet = this.packages[i] as PackageUpdateDetails;
				// Package duration is endTime minus startTime; for example, start 1000 and end
				// 4500 give 3500.
				long pkgTime = (pkgDet.endTime - pkgDet.startTime);

				s = s+pkgDet.number + Utils.controlc + pkgTime.ToString() + Utils.controlc + 
					pkgDet.startTime + Utils.controlc +
					((pkgDet.success)?"1"+ Utils.controlc : "0" + Utils.controlc+ pkgDet.message) + Utils.controlc
					+ pkgDet.downloadType + Utils.controlc + pkgDet.bytesRead;
				// controlb goes only between packages, so an empty list adds nothing after the
				// header.
				if(i<this.packages.Count-1)
				{
					s=s+Utils.controlb;
				}
			}
			return s;
		}

		#region IMessageState Members

		private string key;
		public string Key
		{
			get
			{
				return key;
			}
		}

		public bool Process(IMessageState msgState)
		{
			return true;
		}

		#endregion
	}
}
