/*
 * Names the three origins a package can have, starting with SERVER as 0.
 */
using Melsatia.Database;
using Melsatia.Subscriptions;
using Melsatia.Utilities;

namespace Melsatia.Store
{
    public enum PackageNameSpace
    {
        SERVER = 0,
        PERSONALIZED,
        MYSITES
    }
}
