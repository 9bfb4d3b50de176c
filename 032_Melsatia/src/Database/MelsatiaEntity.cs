namespace Melsatia.Database
{
    #region Enums
    /// <summary>
    /// Entity of the Dataset.
    /// </summary>
    public enum MelsatiaEntity
    {
        /// <summary>
        /// The order of these members must match the entity lookup in the database layer, since the
        /// values are implicit.
        /// </summary>
        user = 0 ,
        store,
        package,
		subscriptions,
		subscription,
		SubscribedStore,
		appsettings,
        autoUpdate,
        category
    } ;
    #endregion
}
