namespace Melsatia.Store
{
    public enum CardType
    {
        /// <summary>
        /// Tells whether a sync reports on a card in a connected device or on local storage.
        /// </summary>
        DeviceCard,
        LocalCard
    }
}
