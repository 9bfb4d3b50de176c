using System;
using System.Collections;
using OpenNETCF.Desktop.Communication;
using Microsoft.Win32;

namespace DeviceManager{	
	public class MelsatiaRegistry : IDeviceSetting	{
		//Registry to Melsatia Sub key
		private CERegistryKey melsatiaRegistryKey = null;
		private readonly string MELSATIAREGISTRYPATH = @"\SOFTWARE\Melsatia";

		//Actual registry keys that will be read from Melsatia Subkey
		private readonly string INSTALLEDKEY = "IsInstalled";
		private readonly string ACTIVESYNCPATHKEY = "";
		private readonly string INSTALLPATHKEY = "InstallPath";
		private string installPath = "";
		private readonly string TRACKINGKEY = "BuildTracker";
		private readonly string operationInProgress = "OperationInProgress";

		///registry values that need to be retained during an upgrade
		private Hashtable retainDuringUpgrade = new Hashtable();

		public MelsatiaRegistry()		{			
			melsatiaRegistryKey = CERegistry.LocalMachine.CreateSubKey(MELSATIAREGISTRYPATH);

			///set this value across upgrade
            retainDuringUpgrade.Add(TRACKINGKEY, "");
		}

		/// <summary>
		/// Reads the registry Key to determine whether the key is installed on this machine 
		/// Registry key is under \Software\Melsatia\..\IsInstalled
		/// </summary>
		/// <returns></returns>

		public override INSTALLSTATUS readDeviceInstallKey() 
		{
			try
			{
				Object regEntry = melsatiaRegistryKey.GetValue(INSTALLEDKEY);
				// A missing value, or any number other than 1 or 2, reads as NOTINSTALLED. A value
				// that is not a uint fails the cast and surfaces as RegistryException.
				if (regEntry == null)
					return INSTALLSTATUS.NOTINSTALLED;
				else if ((uint)regEntry == 1)
					return INSTALLSTATUS.OUTDATED;
				else if ((uint)regEntry == 2)
					return INSTALLSTATUS.CURRENT;
				return INSTALLSTATUS.NOTINSTALLED;
			}
			catch (Exception)
			{
				throw new RegistryException();
			}			
		}
 
		public override bool setDeviceInstallKey(INSTALLSTATUS installStatus)
		{
			try
			{
				// The value is stored as a uint so the uint casts in readDeviceInstallKey match
				// it.
				melsatiaRegistryKey.SetValue(INSTALLEDKEY, (uint)installStatus);
				return true;
			}
			catch(Exception)
			{
				throw new RegistryException();
			}
		}
 
		public override void clearSettings(bool isUpgrading)
		{
			string[] regValueArr = melsatiaRegistryKey.GetValueNames();
			for (int i=0; i<regValueArr.Length; i++) 
			{
				try
				{
					// Names returned by the device may carry a trailing null, so the stripped name
					// is matched against the retain table, but the raw name is passed to
					// DeleteValue.
					int index = regValueArr[i].IndexOf('\0'); //strip at the null terminator
					string valueName = regValueArr[i].Substring(0, (index!= -1 ? index : regValueArr[i].Length));

					//check for any registry values we want to keep
					if (!isUpgrading || !retainDuringUpgrade.Contains(valueName))
						melsatiaRegistryKey.DeleteValue(regValueArr[i]);
				}
				catch (Exception)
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
			catch (Exception)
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
			catch(Exception)
			{
				throw new RegistryException();
			}
		}
        
        /// <summary>
        /// to track the build during upgrades across several builds
        /// </summary>
        public override void setTrackingKey() 
        {
            object keyV1 = null;
            object keyV2 = null;
            
            try
            {
                RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\MelsatiaInstall");
                keyV1 = key.GetValue(TRACKINGKEY);
            }
            catch { }
            try
            {
                keyV2 = melsatiaRegistryKey.GetValue(TRACKINGKEY);
            }
            catch { }

            // A tracking value already on the device wins. The desktop value is copied only when
            // the device has none. Read failures above, such as a missing desktop key, count as no
            // value.
            if (keyV2 == null)
            {
                if (keyV1 != null)
                {
                    //upgrading from special build, so use old TRK key
                    try
                    {
                        melsatiaRegistryKey.SetValue(TRACKINGKEY, keyV1);
                    }
                    catch (Exception)
                    {
                        throw new RegistryException();
                    }
                }
            }
        }
        
		public void Close() 
		{ 
			try
			{ 
				if (melsatiaRegistryKey != null) 
				{
					melsatiaRegistryKey.Close(); 
				}
			}
			catch {}
		}

		~MelsatiaRegistry() 
		{ 
			Close();
		}

		/// <summary>
		/// indicate the beginning an atomic set of of operations.
		/// </summary>
		public void operationBegins()
		{
			try
			{
                // The stored value is its own non-empty name, so operationWasInProgress sees it as
                // set.
                melsatiaRegistryKey.SetValue(operationInProgress, operationInProgress);
                // This keeps the marker through an upgrade's clearSettings. A second call throws
                // on the duplicate key; that is swallowed, and the marker stays set.
                retainDuringUpgrade.Add(operationInProgress, ""); 
			}
			catch{}
		}

		/// <summary>
		/// test whether an atomic set of of operations was interrupted.
		/// </summary>
		public bool operationWasInProgress()
		{
            string value = null;
            try {value = (melsatiaRegistryKey.GetValue(operationInProgress) as string);}
            catch{} 
			if (value != null && value.Length > 0)
            {
				return true; 
            }
			return false;
		}

		/// <summary>
		/// identify successful completion of an atomic set of operations, so cleanup
		/// is not required.
		/// </summary>
		public void operationCompleted()
		{
            melsatiaRegistryKey.DeleteValue(operationInProgress);
            retainDuringUpgrade.Remove(operationInProgress);
		}
	}
}
