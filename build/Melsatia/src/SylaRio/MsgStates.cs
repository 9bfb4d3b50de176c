using System;
using System.Collections;

using Melsatia.Utilities;

namespace SylaRio
{
	/// <summary>
	/// A tracked event that happened at one or more times: states with equal keys are merged by
	/// Process, which appends the other's times. ToString gives the usage log record:
	/// fields joined by controla, the times joined by controlb.
	/// </summary>
	[Serializable]
	public abstract class TimedMsgState : MessageStateImpl
	{
		protected ArrayList time = new ArrayList();

		protected TimedMsgState(string time, string key)
		{
			this.time.Add(time);
			this._key = key;
		}

		public override bool Process(IMessageState msgState)
		{
			TimedMsgState other = msgState as TimedMsgState;
			if (other == null || other.GetType() != GetType())
				return false;
			time.AddRange(other.time);
			return true;
		}

		protected string Record(params string[] fields)
		{
			string msg = string.Join(Utils.controla.ToString(), fields) + Utils.controla;
			for (int i = 0; i < time.Count; i++)
			{
				msg += time[i] as string;
				if (i < time.Count - 1)
					msg += Utils.controlb;
			}
			return msg;
		}
	}

	/// <summary>
	/// The device was connected to or disconnected from the desktop.
	/// </summary>
	[Serializable]
	public class DeviceStatusMsgState : TimedMsgState
	{
		public readonly Devicestatus Status;

		public DeviceStatusMsgState(string time, Devicestatus status) : base(time, "Device Status" + status)
		{
			Status = status;
		}

		public override string ToString()
		{
			return Record("DeviceEvent", "Client", Status == Devicestatus.Connected ? "1" : "0");
		}
	}

	/// <summary>
	/// A tab of the desktop pages was clicked.
	/// </summary>
	[Serializable]
	public class TabClickedMsgState : TimedMsgState
	{
		public readonly Tabtype Tab;

		public TabClickedMsgState(string time, Tabtype tab) : base(time, "Tab Clicked" + tab)
		{
			Tab = tab;
		}

		public override string ToString()
		{
			return Record("TabClicked", "Client", Tab.ToString());
		}
	}

	/// <summary>
	/// The automatic update settings were changed.
	/// </summary>
	[Serializable]
	public class UpdateSettingsMsgState : TimedMsgState
	{
		public readonly bool WebPackAutoUpdate;
		public readonly bool MySiteAutoUpdate;

		public UpdateSettingsMsgState(string time, bool webPackAutoUpdate, bool mySiteAutoUpdate)
			: base(time, "Update Settings" + webPackAutoUpdate + mySiteAutoUpdate)
		{
			WebPackAutoUpdate = webPackAutoUpdate;
			MySiteAutoUpdate = mySiteAutoUpdate;
		}

		public override string ToString()
		{
			return Record("UpdateSettings", "Client", WebPackAutoUpdate ? "1" : "0", MySiteAutoUpdate ? "1" : "0");
		}
	}

	/// <summary>
	/// A pack or site subscription was deleted from the desktop ("Client") or a device. Each
	/// deletion is its own record: the key holds the time.
	/// </summary>
	[Serializable]
	public class SubsDeleteMsgState : MessageStateImpl
	{
		public readonly string SubsId;
		public readonly string SubsName;
		public readonly string Time;
		public readonly SubsType Type;
		public readonly string ClientOrCard;
		public readonly bool Success;

		public SubsDeleteMsgState(string subsId, string subsName, string time, SubsType type, string clientOrCard, bool success)
		{
			SubsId = subsId;
			SubsName = subsName;
			Time = time;
			Type = type;
			ClientOrCard = clientOrCard;
			Success = success;
			_key = "Subscription Delete" + subsId + time;
		}

		public override bool Process(IMessageState msgState)
		{
			return false;
		}

		public override string ToString()
		{
			char c = Utils.controla;
			return (Type == SubsType.Pack ? "SubsDelete" : "SiteDelete") + c
				+ ("Client".Equals(ClientOrCard) ? "Client" : "Device") + c
				+ (Type == SubsType.Pack ? SubsId : SubsName) + c + Time + c + (Success ? "1" : "0");
		}
	}
}
