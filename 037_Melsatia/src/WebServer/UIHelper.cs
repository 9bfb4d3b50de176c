/*
 * Parses paging and sorting values from request strings. Whenever the text is null, not a number
 * or out of range, the caller's default is returned, and no exception reaches the caller.
 */
using System;
using System.Security.Cryptography;
using NVelocity;
using NVelocity.Context;
using NVelocity.App;
using log4net;
using Melsatia.Installer;
using Melsatia.Update;
using Melsatia.Utilities;
using SylaRio;
using Melsatia.PackageStore;
using Melsatia.XMLStore;
using Melsatia.NVContextData;
using Melsatia.NVTemplate;
using Melsatia.Reporting;
using Melsatia.Subscriptions;
using Melsatia.Searching;
using Melsatia.P2P;
using Melsatia.Settings;
using Melsatia.Globalization;

namespace Melsatia.WebServer
{
    public class UIHelper
    {
        /// <summary>
        /// Callers such as AllWebSitesContext pass the raw query value, which may be null.
        /// </summary>
        public static int GetStartIndex(string startIndex, int defaultValue)
        {
            int retValue = defaultValue;

            if (startIndex != null)
            {
                try
                {
                    // Converts a 1-based index to 0-based: 1 gives 0 and 5 gives 4, while 0 or a
                    // negative value falls back to the default.
                    retValue = Convert.ToInt32(startIndex) - 1;
                    if (retValue < 0)
                    {
                        retValue = defaultValue;
                    }
                }
                catch
                {
                }
            }
            return retValue;
        }

        public static int GetNumber(string totalObjects, int defaultValue)
        {
            int retValue = defaultValue;

            if (totalObjects != null)
            {
                try
                {
                    retValue = Convert.ToInt32(totalObjects);
                    // A zero or negative count falls back to the default, so the result is at
                    // least 1 whenever the default is.
                    if (retValue < 1)
                    {
                        retValue = defaultValue;
                    }
                }
                catch
                {
                    // nothing
                }
            }
            return retValue;
        }

        public static SubscriptionCompareField GetFieldToSortBy(string sortBy, SubscriptionCompareField defaultValue)
        {
            SubscriptionCompareField retValue = defaultValue;
            if (sortBy != null)
            {
                try
                {
                    // 0, 1 and 2 select last updated time, creation date and name; any other
                    // number, or text that is not a number, keeps the default.
                    switch (Convert.ToInt32(sortBy))
                    {
                        case 0:
                            retValue = SubscriptionCompareField.LastUpdatedTime;
                            break;
                        case 1:
                            retValue = SubscriptionCompareField.CreatedOn;
                            break;
                        case 2:
                            retValue = SubscriptionCompareField.Name;
                            break;
                    }
                }
                catch
                {
                }
            }
            return retValue;
        }
    }
}
