namespace Melsatia.Subscriptions
{
    using System;
    using System.Collections;

    /// <summary>
    /// Enumeration types for sorting Subscriptons
    /// </summary>
    public enum SubscriptionCompareField
    {
        Id = 0,
            LastUpdatedTime,
            CreatedOn,
            Name,
    } ;

    /// <summary>
    /// Enumeration types for sorting Subscriptons order Ascending or Descending
    /// </summary>
    public enum SubscriptionCompareOrder
    {
        Ascending = 0,
            Descending,
    } ;

    /// <summary>
    /// Sort class for Subscriptions
    /// </summary>
    public class SubscriptionCompareClass : IComparer
    {
        /// <summary>
        /// Sorts by creation time unless told otherwise; the order defaults to Ascending.
        /// </summary>
        private SubscriptionCompareField sortBy = SubscriptionCompareField.CreatedOn;
        private SubscriptionCompareOrder sortOrder;

        /// <summary>
        /// Get or Set the field for sorting
        /// </summary>
        public SubscriptionCompareField SortBy
        {
            get { return sortBy; }
            set { sortBy = value; }
        }

        /// <summary>
        /// Get or Set the order type for sorting
        /// </summary>
        public SubscriptionCompareOrder SortOrder
        {
            get { return sortOrder; }
            set { sortOrder = value; }
        }

        public SubscriptionCompareClass()
        {
        }

        /// <summary>
        /// Constructor parameterized with SubscriptionsCompareFileds
        /// </summary>
        /// <param name="pSortBy">Fiedl to sort</param>
        public SubscriptionCompareClass(SubscriptionCompareField pSortBy) { sortBy = pSortBy; }

        /// <summary>
        /// Constructor parameterized with SubscriptionsCompareFileds, SubscriptionOrder
        /// </summary>
        /// <param name="pSortBy">Field to sort</param>
        /// <param name="pSortOrder">Order type - Ascending, Descending</param>
        public SubscriptionCompareClass(SubscriptionCompareField pSortBy, SubscriptionCompareOrder pSortOrder)
        {
            sortBy = pSortBy;
            sortOrder = pSortOrder;
        }

        /// <summary>
        /// Method comparing two object to sort the subscriptions
        /// </summary>
        /// <param name="obj1">first object ( Subscription )</param>
        /// <param name="obj2">second object ( Subscription )</param>
        /// <returns>number 1 = GreaterThan, -1 = LessThan, 0 = Equalnal</returns>
        public int Compare(object obj1, object obj2)
        {
            Subscription subscription1 = obj1 as Subscription;
            Subscription subscription2 = obj2 as Subscription;

            // Both arguments must be Subscriptions; anything else, null included, throws rather
            // than sorting to one end.
            if (subscription1 == null || subscription2 == null) throw new ArgumentException("Object is not a Subscription.");

            switch (sortOrder)
            {
                case SubscriptionCompareOrder.Ascending:
                    switch (sortBy)
                    {
                        case SubscriptionCompareField.LastUpdatedTime:
                            {
                                return DateTime.Compare(subscription1.LastUpdatedTime, subscription2.LastUpdatedTime);
                            }
                        case SubscriptionCompareField.CreatedOn:
                            {
                                return DateTime.Compare(subscription1.CreatedOn, subscription2.CreatedOn);
                            }
                        case SubscriptionCompareField.Name:
                            {
                                return String.Compare(subscription1.Name, subscription2.Name);
                            }
                        default:
                            {
                                // Id and any field value not listed compare as strings.
                                return String.Compare(subscription1.Id, subscription2.Id);
                            }
                    }
                // Descending order swaps the operands rather than negating the result.
                case SubscriptionCompareOrder.Descending:
                    switch (sortBy)
                    {
                        case SubscriptionCompareField.LastUpdatedTime:
                            {
                                return DateTime.Compare(subscription2.LastUpdatedTime, subscription1.LastUpdatedTime);
                            }
                        case SubscriptionCompareField.CreatedOn:
                            {
                                return DateTime.Compare(subscription2.CreatedOn, subscription1.CreatedOn);
                            }
                        case SubscriptionCompareField.Name:
                            {
                                return String.Compare(subscription2.Name, subscription1.Name);
                            }
                        default:
                            {
                                return String.Compare(subscription2.Id, subscription1.Id);
                            }
                    }
            }
            // Reached only for an order value outside the enum, where every pair counts as equal.
            return 0;
        }
    }
}
