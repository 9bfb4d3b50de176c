namespace Melsatia.MySites
{
    /// <summary>
    /// Stores the current status of the update
    /// </summary>
    public enum UpdateStatus
    {
        /// <summary>
        /// Update not initialized
        /// </summary>
        UNINITIALIZED,
        /// <summary>
        /// Update is done
        /// </summary>
        DONE,
        /// <summary>
        /// Update is paused
        /// </summary>
        PAUSED,
        /// <summary>
        /// Page or files are being indexed (to retrieve missing files after rewriting)
        /// </summary>
        INDEXING,
        /// <summary>
        /// Update is in downloading state
        /// </summary>
        DOWNLOADING,
        /// <summary>
        /// Update is in rewriting state
        /// </summary>
        REWRITING,
        /// <summary>
        /// An exception has been thrown during the update
        /// </summary>
        EXCEPTION,
        /// <summary>
        /// Almost done
        /// </summary>
        MOSTLYDONE,
    }
}
