using System;
using Melsatia.Globalization;
using Melsatia.Utilities;

namespace Melsatia.Update
{
	/// <summary>
	/// The site the site update worker is on: its id, name and where its update stands.
	/// </summary>
	internal class SiteDetails
	{
		internal string id = string.Empty;
		internal string name = string.Empty;
		internal Utils.UIStatus status = Utils.UIStatus.INQUEUE;

		internal void Reset()
		{
			this.id = string.Empty;
			this.name = string.Empty;
			this.status = Utils.UIStatus.INQUEUE;
		}

		internal string GetUIStatus(ref int uiState)
		{
			return GetUIStatus(this.status, ref uiState);
		}

		/// <summary>
		/// The status text for the UI, in the same words as a pack's (PackDetails); uiState gets the
		/// status as a number.
		/// </summary>
		internal static string GetUIStatus(Utils.UIStatus siteStatus, ref int uiState)
		{
			Resource resource = Resource.Instance.GetResource();
			string text;
			switch (siteStatus)
			{
				case Utils.UIStatus.INQUEUE:
					text = "UIUpdateInQueue";
					break;
				case Utils.UIStatus.AVAILABLE:
					text = "UIUpdateStart";
					break;
				case Utils.UIStatus.INPROGRESS:
					text = "UIUpdateInProgress";
					break;
				case Utils.UIStatus.COMPLETED:
					text = "UIUpdateDone";
					break;
				case Utils.UIStatus.ERROR:
					text = "UIUpdateError";
					break;
				default:
					uiState = Convert.ToInt32(Utils.UIStatus.NORMAL);
					return string.Empty;
			}
			uiState = Convert.ToInt32(siteStatus);
			return resource.GetString(text, Resource.Instance.CurrentCulture);
		}
	}
}
