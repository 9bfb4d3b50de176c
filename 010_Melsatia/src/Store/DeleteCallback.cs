namespace Melsatia.Store
{
	/// <summary>
	/// Summary description for DeleteCallback.
	/// </summary>
	public delegate bool shouldContinue();
}
