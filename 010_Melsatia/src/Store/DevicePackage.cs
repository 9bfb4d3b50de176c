/*
 * Finds a package by its Number in the store manager's cached package list. It scans linearly and
 * throws a plain Exception when nothing matches.
 */
using System;
using Melsatia.Utilities;
using Melsatia.Exceptions;

namespace Melsatia.Store
{
	/// <summary>
	/// Summary description for DevicePackage.
	/// </summary>
	public class DevicePackage
	{
		public DevicePackage()
		{
		}

		#region getters

		public static Package GetPackageByName(string name)
		{
			Package[] pkgs = DeviceStoreManager.Instance.Packages;
			for (int i = 0; i < pkgs.Length; i++)
			{
				if (pkgs[i].Number == name)
				{
					return pkgs[i];
				}
			}
			throw new Exception("Package not found");
		}


		#endregion getters
	}
}
