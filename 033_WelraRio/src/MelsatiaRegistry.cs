/*
 * Keeps the app's install status, install path and build tracker as values under one registry key
 * on a connected Windows CE device, through the OpenNETCF desktop communication library. The
 * constructor opens that key, and every other method reads or writes values on it, so construction
 * must succeed first. Failures are reported as RegistryException. setTrackingKey copies the build
 * tracker from the desktop's current-user registry to the device when the device has none, and
 * clearSettings deletes device values, sparing those in retainDuringUpgrade when upgrading.
 */
using OpenNETCF.Desktop.Communication;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections;
using System.Linq;
using System.Security.Cryptography;
namespace WelraRio
{
	/// <summary>
	/// Stores the installation settings of the application in the registry of a Windows CE device
	/// </summary>
	public class MelsatiaRegistry : IDeviceSetting
	{
		#region data
        /// <summary>
        /// Device key opened once in the constructor and shared by all methods.
        /// </summary>
        private CERegistryKey melsatiaRegistryKey;
		private readonly string MELSATIAREGISTRYPATH = "\\SOFTWARE\\Melsatia";
		private readonly string INSTALLEDKEY = "IsInstalled";
		private readonly string ACTIVESYNCPATHKEY = "";
		private readonly string INSTALLPATHKEY = "InstallPath";
        private string installPath = "";
        private string TRACKINGKEY = "BuildTracker";
        // these are the keys that will be retained during upgrade
        private Hashtable retainDuringUpgrade = new Hashtable();
		#endregion

		public MelsatiaRegistry() 
		{
            try
            {
                // CreateSubKey opens the key if it already exists, otherwise creates it.
                melsatiaRegistryKey = CERegistry.LocalMachine.CreateSubKey(MELSATIAREGISTRYPATH);
                // everything in this table will be retained during upgrade
                retainDuringUpgrade.Add(TRACKINGKEY, "");
            }
            catch (Exception xc)
            {
                throw new RegistryException();
            }
        }

        public override IDeviceSetting.INSTALLSTATUS readDeviceInstallKey()
        {
            try
            {
                Object result = melsatiaRegistryKey.GetValue(INSTALLEDKEY);
                // A missing value counts as not installed, and so does any number other than 1 or
                // 2; for example, a stored 0 gives NOTINSTALLED. The uint cast fails on a value of
                // another type, which surfaces as RegistryException.
                if (result == null)
                    return INSTALLSTATUS.NOTINSTALLED;
                else if ((uint)result == 1)
                    return INSTALLSTATUS.INSTALLED;
                else if ((uint)result == 2)
                    return INSTALLSTATUS.NEVERINSTALL;
                else
                    return INSTALLSTATUS.NOTINSTALLED;
            }
            catch (Exception xc)
            {
                throw new RegistryException();
            }
        }

        public override bool setDeviceInstallKey(IDeviceSetting.INSTALLSTATUS installStatus)
        {
            try
            {
                // Stored as a uint so that readDeviceInstallKey can unbox it with the same type.
                melsatiaRegistryKey.SetValue(INSTALLEDKEY, (uint)installStatus);
                return true;
            }
           catch (Exception xc)
            {
                throw new RegistryException();
            }
        }

        public override void clearSettings(bool isUpgrading)
        {
            string[] vals = melsatiaRegistryKey.GetValueNames();
            for (int n = 0; n < vals.Length; n++)
            {
                try
                {
                    // A value name is cut at its first null character before the retain lookup,
                    // but the untrimmed name is what gets deleted. For example, "BuildTracker\0x"
                    // becomes "BuildTracker" and is kept when upgrading.
                    int index = vals[n].IndexOf('\0');
                    string key = vals[n].Substring(0, ((index != -1) ? index : vals[n].Length));
                    // When not upgrading, every value is deleted, including retained ones.
                    if (!isUpgrading || !retainDuringUpgrade.Contains(key))
                        melsatiaRegistryKey.DeleteValue(vals[n]);
                }
                catch (Exception xc)
                {
                    throw new RegistryException();
                }
            }
        }

        public override string getInstallPath()
        {
            try
            {
                return (string)melsatiaRegistryKey.GetValue(INSTALLPATHKEY);
            }
            catch (Exception xc)
            {
                throw new RegistryException();
            }
        }

        public override void setInstallPath(string path)
        {
            try
            {
                melsatiaRegistryKey.SetValue(INSTALLPATHKEY, path);
            }
            catch (Exception xc)
            {
                throw new RegistryException();
            }
        }

        public override void setTrackingKey()
        {
            Object currentInstalledBuild = null;
            Object newTracker = null;
            try
            {
                // If this desktop subkey is missing, OpenSubKey returns null and the next call
                // throws. The empty catch then leaves currentInstalledBuild null, so nothing is
                // copied.
                RegistryKey regKeyAppRoot = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\MelsatiaInstall");
                currentInstalledBuild = regKeyAppRoot.GetValue(TRACKINGKEY);
            }
            catch { }
            try
            {
                newTracker = melsatiaRegistryKey.GetValue(TRACKINGKEY);
            }
            catch { }
            // Copies only when the device lacks a tracker, so an existing device tracker is never
            // overwritten.
            if (newTracker == null && currentInstalledBuild != null)
            {
                try
                {
                    melsatiaRegistryKey.SetValue(TRACKINGKEY,currentInstalledBuild);
                }
                catch (Exception xc)
                {
                    throw new RegistryException();
                }
            }
        }
	}

}
