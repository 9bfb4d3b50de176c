/*
 * Pairs a subscription with the update type to apply to it; both fields are set once by the
 * constructor.
 */
using Melsatia.Subscriptions;

namespace Melsatia.Update
{
	/// <summary>
	/// Summary description for PackSourcePair.
	/// </summary>
	internal class PackSourcePair
	{
		internal Subscription sub;
		internal UpdateType type;

		internal PackSourcePair(Subscription sub, UpdateType type)
		{
			this.sub=sub;
			this.type=type;
		}
	}
}
