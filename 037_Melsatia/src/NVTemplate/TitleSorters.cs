/*
 * Two IComparer implementations order NVTag and NVChannel objects by Title, ignoring case, for use
 * with ArrayList.Sort.
 */
using System;
using System.Collections;
using log4net;
using NVelocity;
using NVelocity.Context;
using NVelocity.App;

using Melsatia.Settings;
using Melsatia.Utilities;
using SylaRio;
using Melsatia.WebServer;
using Melsatia.PackageStore;
using Melsatia.XMLStore;
using Melsatia.NVContextData;
using Melsatia.Subscriptions;
using Melsatia.Globalization;


namespace Melsatia.NVTemplate
{
	//tagSorterClass	is used to sort tags on the ascending order
	class tagSorterClass : IComparer  
	{       

		/// <summary>
		/// Both arguments must be NVTag; any other type fails the cast with InvalidCastException.
		/// </summary>
		int IComparer.Compare( Object tag1, Object tag2 )  
		{
			return((new CaseInsensitiveComparer()).Compare(((NVTag)tag1).Title, ((NVTag)tag2).Title));
		}
	}

	class ChannelSorterClass : IComparer
	{
		int IComparer.Compare(Object channel1, Object channel2)
		{
			return ((new CaseInsensitiveComparer()).Compare(((NVChannel)channel1).Title, ((NVChannel)channel2).Title));
		}
	}
}
