namespace WrapperServices
{
	/// <summary>
	/// Reply codes the device's handlers put first in a reply: the code of the request answered
	/// (ApiList.DeviceInfo).
	/// </summary>
	public enum ActionType
	{
		WRAPPER_GetCardInfo = (int)ApiList.DeviceInfo.GetCardInfo,
		WRAPPER_GetCardInfoList = (int)ApiList.DeviceInfo.GetAllStorageCards,
		WRAPPER_GetCardSubscriptions = (int)ApiList.DeviceInfo.getSubscriptions,
		WRAPPER_DetectDevicePlatform = (int)ApiList.DeviceInfo.platformDetection
	}
}
