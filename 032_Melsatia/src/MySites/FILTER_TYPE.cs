/*
 * Domain filter choices, numbered from NO_FILTER at 0; each filter after it is followed by its
 * NEG_ counterpart.
 */
using System.Xml.Serialization;

using Melsatia.Subscriptions;
using Melsatia.MySites;

namespace Melsatia.MySites
{
    #region Enums
    public enum FILTER_TYPE
    {
        NO_FILTER = 0,
        TOP_LEVEL_DOMAIN,
        NEG_TOP_LEVEL_DOMAIN,
        EXACT_DOMAIN,	
        NEG_EXACT_DOMAIN,
        SUB_DOMAIN,
        NEG_SUB_DOMAIN
    }
    #endregion


}
