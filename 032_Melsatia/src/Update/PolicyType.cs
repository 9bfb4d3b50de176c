using System ;

namespace Melsatia.Update
{
    /// <summary>
    /// Enumeration for specifying the Policy Type.
    /// </summary>
    public enum PolicyType
    {
        WEB = 0,
        TORRENT
    };

    /// <summary>
    /// Interface for Download Policy types.
    /// </summary>
    public interface IDownloadPolicy
    {
        /// <summary>
        /// Path where the content is cached.
        /// </summary>
        string CachePath{get;}

        /// <summary>
        /// Path where the content is downloaded before being cached.
        /// </summary>
        string TemporaryPath{get;}

        /// <summary>
        /// Maximum number of download threads for one subscription.
        /// To be specified during creation.
        /// </summary>
        int NoOfThreads{get;}

        /// <summary>
        /// Maximum number of connections to each host.
        /// </summary>
        int NoOfConnectionsPerHost{get;}

        /// <summary>
        /// Timeout on Connections.
        /// </summary>
        int TimeOut{get;}

    };
}
