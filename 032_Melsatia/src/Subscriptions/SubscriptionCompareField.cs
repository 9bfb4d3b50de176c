using System.Xml.Serialization;

namespace Melsatia.Subscriptions
{
    #region Enums

    /// <summary>
    /// The Subscription Group Field.
    /// </summary>
    public enum SubscriptionCompareField
    {
        /// <summary>
        /// Names the field that subscriptions are sorted on, and the second enum gives the
        /// direction.
        /// </summary>
        Id,
        LastUpdatedTime,
	    CreatedOn
    }

    /// <summary>
    /// Enumeration for the comparison order.
    /// </summary>
    public enum SubscriptionCompareOrder
    {
        Ascending = 0,
        Descending
    }
    #endregion
}
