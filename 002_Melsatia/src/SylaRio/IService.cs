namespace SylaRio
{
    /// <summary>
    /// Exposes a service which can be started and stopped.
    /// </summary>
    public interface IService
    {
        /// <summary>
        /// Starts the Service
        /// </summary>
        bool Start();

        /// <summary>
        /// Stops the Service
        /// </summary>
        bool Stop();
    }
}
