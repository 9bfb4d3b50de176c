namespace Melsatia.Store
{
    public enum CardType
    {
        /// <summary>
        /// Tells whether a sync reports on a card in a connected device or on local storage.
        /// </summary>
        DeviceCard,
        LocalCard,
        /// <summary>
        /// A sync reported by a device over its link, which names no card.
        /// </summary>
        None
    }
}
