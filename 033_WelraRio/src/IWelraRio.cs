using System;
using System.Reflection;
using System.Collections;
using System.Runtime.CompilerServices;

using OpenNETCF.Desktop.Communication;
using log4net;

using Melsatia.Store;


namespace WelraRio
{

	/// <summary>
	/// Delegate for device connected event
	/// </summary>
	public delegate void DeviceConnectedEvent();

	/// <summary>
	/// Delegate for device disconnected event.
	/// </summary>
	public delegate void DeviceDisconnectedEvent();

	/// <summary>
	/// Delegate for device acivated event.
	/// </summary>
	public delegate void DeviceActivatedEvent();

	/// <summary>
	/// Abstract base for the handheld link. Callers get an implementation through
	/// Instance(CardType) and subscribe to the three events declared here. Subclasses raise those
	/// events only through the protected deviceConnected, deviceDisconnected and deviceActivated
	/// methods.
	/// </summary>
	public abstract class IWelraRio
	{
		/// <summary>
		/// The logger is keyed to this declaring type, so handler failures caught below are logged
		/// under this class rather than under the subclass that raised the event.
		/// </summary>
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		#region events
		/// <summary>
		/// These backing delegates stay null until the first subscriber is added and become null
		/// again when the last one is removed. The raise methods check for null before invoking.
		/// </summary>
		private DeviceConnectedEvent onDeviceConnected = null;
		private DeviceDisconnectedEvent onDeviceDisconnected = null;
		private DeviceActivatedEvent onDeviceActivated = null;

		/// <summary>
		///     Delegate for add or remove device connected event.
		/// </summary>
		public event DeviceConnectedEvent deviceConnectedEvent
		{
			// Synchronized on an instance accessor locks the object itself, so add and remove on
			// all three events are serialized with each other. Raising an event does not take this
			// lock.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add 
			{
				onDeviceConnected += value;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			remove 
			{
				onDeviceConnected -= value;
			}
		}

		/// <summary>
		///     Delegate to add or remove device disconnected event.
		/// </summary>
		public event DeviceDisconnectedEvent deviceDisconnectedEvent
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add 
			{
				onDeviceDisconnected += value;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			remove 
			{
				onDeviceDisconnected -= value;
			}
		}
		/// <summary>
		///     Delegate to add or remove device activated event.
		/// </summary>
		public event DeviceActivatedEvent deviceActivatedEvent
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add 
			{
				onDeviceActivated += value;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			remove 
			{
				onDeviceActivated -= value;
			}
		}

		/// <summary>
		///     This method is called when device is connected 
		/// </summary>
		protected void deviceConnected()
		{
			// Handlers run on whichever thread calls this method. An exception from a handler is
			// logged and not rethrown. In a multicast delegate, the handlers after the one that
			// threw are not run for that event.
			if (onDeviceConnected!=null)
			{
				try
				{
					onDeviceConnected();
				}
				catch(Exception ex)
				{
					log.Error("In deviceConnected", ex);
				}			
			}
		}	
		/// <summary>
		///     This method is called when device is disconnected 		
		/// </summary>
		protected void deviceDisconnected()
		{
			// Same rules as deviceConnected: handlers run on the caller's thread, and a handler
			// exception is logged and swallowed.
			if (onDeviceDisconnected!=null)
			{
				try
				{
					onDeviceDisconnected();
				}
				catch(Exception ex)
				{
					log.Error("In deviceDisconnected", ex);
				}		
			}
		}

		/// <summary>
		///     This method is called when a device event (due to Active sync connection) occurs
		/// </summary>
		protected void deviceActivated() 
		{
			// Same rules as deviceConnected: handlers run on the caller's thread, and a handler
			// exception is logged and swallowed.
			if (onDeviceActivated!=null)
			{
				try
				{
					onDeviceActivated();
				}
				catch(Exception ex)
				{
					log.Error("In deviceActivated", ex);
				}
			}
		}
		#endregion
		/// <summary>
		///     Static Instance method for device Based Upon the card type
		/// </summary>
		public static IWelraRio Instance(CardType cardType) 
		{
			// Only CardType.DEVICE maps to the handheld implementation. Every other card type,
			// including values added to the enum later, goes to LocalMelsatiaStore.Instance.
			if(cardType==CardType.DEVICE)
			{
				return WelraRio.Instance;
			}
			else
			{
				// The returned object is shared, so events subscribed through it reach every
				// caller that obtained the same instance.
				return LocalMelsatiaStore.Instance;
			}

		}
		/// <summary>
		/// Method to stop all sync activities.
		/// </summary>
		abstract public void Stop();

		/// <summary>
		///     Method to connect device using ActiveSync.
		/// </summary>
		abstract public bool connect();

		/// <summary>
		/// Method to connect to device.
		/// </summary>
		abstract public bool connect(bool asynConnection,int timeOut);

		/// <summary>
		///     Method to disconnect device.
		/// </summary>
		abstract public void disconnect();

		/// <summary>
		///     Method to get device info object.
		/// </summary>
		/// <returns>Instance of DeviceInfo object.</returns>
		abstract public DeviceInfo getDeviceInfo();

		/// <summary>
		///     Method to get storage cards object.
		/// </summary>
		/// <returns>StorageCards object.</returns>
		abstract public StorageCards getStorageCards();

		/// <summary>
		///     Method to get StartMenu shortcut object.
		/// </summary>
		/// <returns>StartMenuLinks object.</returns>
		abstract public StartMenuLinks getStartMenuLinks();

		/// <summary>
		///     Method to check whether melsatia is running on device or not.
		/// </summary>
		/// <returns>if running returns true else false.</returns>
		abstract public bool isMelsatiaRunning();

		/// <summary>
		///     Method to check whether device is connected or not.
		/// </summary>
		/// <returns>true if connected.</returns>
		abstract public bool isDeviceConnected();
		/// <summary>
		///     Method to check whether device is a welrario or not.
		/// </summary>
		/// <returns>true if welrario.</returns>
		abstract public bool isWelraRio();

		/// <summary>
		///     Method to check whether the option for permanently not installing
		///		melsatia on device is selected.
		/// </summary>
		/// <returns>true if never isntall option is selected.</returns>
		abstract public bool isNeverInstallDevice();


		/// <summary>
		///     Method to check whether device is having a new version.
		/// </summary>
		/// <returns>Returns true if device has a new version.</returns>
		abstract public bool isNewerVersion();

		/// <summary>
		///     Method to register device for no install.
		/// </summary>
		abstract public void setAsNeverInstallDevice();

		/// <summary>
		///     Method to register device as welrario.
		/// </summary>
		abstract public bool registerAsWelraRio(string installPath);

		/// <summary>
		/// return install path
		/// </summary>
		abstract public string getInstallPath();

		/// <summary>
		///     Method to clear all settings on device including device info.
		/// </summary>
		abstract public bool clearSettings(bool isUpgrading);

		/// <summary>
		///     Method to get device start menu folder path.
		/// </summary>
		abstract public string getDeviceStartMenuFolderPath();

		/// <summary>
		///     Method to get device program files path.
		/// </summary>
		abstract public string getDeviceProgramFilesFolderPath();

		/// <summary>
		///     Method to check whether file exists for the file path specified on device or not.
		/// </summary>
		/// <param name="filePath">Path of file on device.</param>
		abstract public bool fileExists(string filePath);

		/// <summary>
		///     Method to create melsatia shortcut link on start menu.
		/// </summary>
		/// <param name="appName">Path of file for which link has to created.</param>
		abstract public bool createMelsatiaMenuShortcut(string appName);

		/// <summary>
		///     Method to create melsatia shortcut link on Device program files folder.
		/// </summary>
		/// <param name="appName">Path of file for which link has to created.</param>
		abstract public bool createMelsatiaProgramShortcut(string appName);

		/// <summary>
		///     Method to create a directory on device which can have any type of attributes.
		/// </summary>
		/// <param name="dirPath">Path of the file to create.</param>
		abstract public void mkDir(string dirPath);

		/// <summary>
		///     Method to create a directroy on device which is hidden.
		/// </summary>
		/// <param name="dirPath">Path of the file to create.</param>
		/// <param name="hiddenattribute">if true hidden else not. (relative attribute of directror).</param>
		abstract public void mkDir(string dirPath,bool hiddenattribute);

		/// <summary>
		///     This method is used to create directories recursively on device.
		/// </summary>
		abstract public bool mkDirs(string dirPath);

		/// <summary>
		///     Method to copy a file from PC to Device.
		///     This method also creates neccesary directories recursively at the 
		///     targetFilePath path.
		/// </summary>
		/// <param name="srcFilePath">Path of the file on PC.</param>
		/// <param name="targetFilePath">Target file path on device.</param>
		/// <returns>True if successful.</returns>
		abstract public bool copyFile(string srcFilePath,string targetFilePath);

		/// <summary>
		///     Method to move a file on Device.
		/// </summary>
		/// <param name="srcFilePath">Path of the file to move.</param>
		/// <param name="targetFilePath">Target file path on device.</param>
		/// <returns>True if successful.</returns>
		abstract public bool MoveFile(string srcFilePath,string targetFilePath);

		/// <summary>
		///     Method to copy a file from device to PC.
		///     This method also creates neccesary directories recursively at the 
		///     targetFilePath path.
		/// </summary>
		/// <param name="srcFilePath">Path of the file on PC</param>
		/// <param name="targetFilePath">Target file path on device.</param>
		/// <returns>True if successful.</returns>
		abstract public bool copyFileFrom(string srcFilePath,string targetFilePath);

		/// <summary>
		///     Method to delete file on device.
		/// </summary>
		/// <param name="filePath">Path of the file to be deleted.</param>
		abstract public bool deleteFile(string filePath);

		/// <summary>
		///     Method to remove a directory with its files on device.
		/// </summary>
		/// <param name="dirPath">Path of directory to be removed.</param>
		abstract public void removeDirectory(String dirPath);
		/// <summary>
		/// open the device file .
		/// </summary>
		abstract public bool OpenFile(string FilePath,long pos);
		/// <summary>
		/// Close the device file .
		/// </summary>
		abstract public bool CloseFile();
		/// <summary>
		/// write the files from Desktop to the device.
		/// </summary>
		abstract public bool copyBytes(Byte[] buffer,int bytesread);
		/// <summary>
		///open the log file on the device.(used for device cold reset)/
		/// </summary>
		abstract public bool OpenLogFile(string FilePath,long val);
		/// <summary>
		/// close the log file on the device.(used for device cold reset)/
		/// </summary>
		abstract public bool CloseLogFile();
		/// <summary>
		/// write the log files from Desktop to the device.Device uses this log file during cold reset
		/// </summary>
		abstract public bool copyLog(Byte[] buffer,int bytesread);

		/// <summary>
		///     Method to copy a directory of the PC to the device.
		///     This method also copies the sub directories recursively.
		/// </summary>
		/// <param name="srcDirectoryPath">Path of the folder on PC.</param>
		/// <param name="targetDirectoryPath">Target folder path on device.</param>
		/// <returns>True if successful.</returns>
		abstract public bool copyFileRecursively(string srcDirectoryPath,string targetDirectoryPath);

		/// <summary>
		/// method to copy file recursively from device to client.
		/// </summary>
		abstract public bool copyFileRecursivelyFrom(string clientDirPath,string deviceDirPath);

		/// <summary>
		///     Method to copy a file from device to PC.
		///     This method also creates neccesary directories recursively at the 
		///     targetFilePath path.
		/// </summary>
		/// <param name="srcFilePath">Path of the file to be exported.</param>
		/// <param name="targetFilePath">Target file path on PC.</param>
		/// <returns>True if successful.</returns>
		/// <param name="overwrite">true to overwrite existing file</param>
		abstract public bool copyFileFrom(string srcFilePath, string targetFilePath, bool overwrite);

		/// <summary>
		///     Method to launch melsatia on device.
		/// </summary>
		/// <param name="path">Path of the file.</param>
		abstract public void launchMelsatia(string path);

		/// <summary>
		///     Method to launch any process on device.
		/// </summary>
		/// <param name="path">Path of the file.</param>
		abstract public bool RunProcess(string path,string CommanLine);

		/// <summary>
		/// Method to return the storeName for the device.
		/// </summary>
		/// <param name="storeID"></param>
		/// <returns>Cards object if found else null.</returns>
		abstract public Cards GetStoreLabel(Guid storeID);

		#region Listener_Methods
		/// <summary>
		///     Method called when device is connected.This method is 
		///     called when RAPI objects receives a notification callback 
		///		when device is connected.
		/// </summary>
		abstract public void rapiDeviceConnected();

		/// <summary>
		///     Method called when device is disconnected.This method is 
		///     called when RAPI objects receives a notification callback 
		///		when device is disconnected.
		/// </summary>
		abstract public void rapiDeviceDisconnected();

		/// <summary>
		///     Method called when an active sync event occurs happens.
		///		This method checks if welrario is connected and if not
		///		it automatically attempts connection.
		///		This method is required because for some devices the device connection
		///		notification does not come when user first synchronizes a welrario.
		/// </summary>
		abstract public void deviceActivatedHandler();

		#endregion //Listener interfaces


		#region DataMethods
		

		/// <summary>
		///     Method to get the processor type of the device.
		/// </summary>
		/// <returns>Processor type of the device.</returns>
		abstract public string getProcessor(ProcessorType processorType);

		/// <summary>
		///     Method to get the platform name of the device.
		/// </summary>
		/// <returns>platform type of the device.</returns>
		abstract public string getPlatform();

		/// <summary>
		///     Method to get the files in a particular directory.
		/// </summary>
		/// <returns>ArrayList of filenames.</returns>
		abstract public ArrayList getFiles(string dirpath);

		/// <summary>
		///     Method to get root ProgramFiles path for the device.
		/// </summary>
		abstract public string getProgramFolderPath();

		/// <summary>
		///     Method to get root startmenu path for the device.
		/// </summary>
		abstract public string getStartMenuFolderPath();
		#endregion
	}
}
