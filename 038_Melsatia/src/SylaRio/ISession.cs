/*
 * Declares a service that exposes a readable and writable session cookie string.
 */
#region
using System.Resources;
using Melsatia.Utilities;
#endregion


namespace SylaRio
{
    #region  interface ISession
    public interface ISessionService
    {

        string Cookie { get;set;}


    }
    #endregion  interface ISession
}
