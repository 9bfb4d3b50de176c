namespace Melsatia.Security
{
	/// <summary>
	/// The kind of handheld whose desktop sync software RegistryReader looks up.
	/// </summary>
	public enum DeviceType
	{
		WindowsCE
	}
}
