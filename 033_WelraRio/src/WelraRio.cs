using System;
using System.IO;
using System.Xml;
using System.Threading;
using System.Reflection;
using System.Collections;
using OpenNETCF.Desktop.Communication;

using log4net;

using Melsatia.Store;
using SylaRio;


namespace WelraRio
{
	/// <summary>
	///  Class for handling various device operations like copying, deleting files on device.
	/// </summary>
	public class WelraRio : IWelraRio
	{
		/// <summary>
		/// Returned as-is by getDeviceInfo. It is created once in the constructor and never
		/// replaced.
		/// </summary>
		private DeviceInfo deviceInfo;
		/// <summary>
		/// Non-null only from a successful connected callback until the disconnected callback.
		/// Every registry-based query returns false or empty while it is null.
		/// </summary>
		private MelsatiaRegistry melsatiaRegistry;
		private StorageCards storageCards;
		private StartMenuLinks startMenuLinks;
		private RAPI rapi;
		/// <summary>
		/// Written only while lockConnectionEvent is held or from connect(). It records whether the
		/// connected event has already been raised, so that duplicate notifications are dropped.
		/// </summary>
		private bool deviceConnectedCheck = false;
		/// <summary>
		/// One mutex serializes the connected, disconnected and activated callbacks. A Mutex is
		/// owned per thread and can be re-entered by the thread that holds it.
		/// </summary>
		private Mutex lockConnectionEvent = null;

		private static object instanceLock = new object();
		protected static WelraRio welraRio = null;
		/// <summary>
		/// Folder name under the device program files path. For example, the version check reads
		/// \Program Files\CalroNix\Version.xml.
		/// </summary>
		public static string WELRARIO_DIR = "CalroNix";
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		protected WelraRio()
		{
			deviceInfo = new DeviceInfo();
			lockConnectionEvent = new Mutex();
		}
		/// <summary>
		///     Method to get an instance of WelraRio.
		/// </summary>
		/// <returns>WelraRio instance.</returns>
		public static IWelraRio Instance
		{
		
			get 
			{
				// The lock makes lazy creation happen once even when several threads read Instance
				// at the same time. The reference is written once and only read afterwards.
				lock(instanceLock) 
				{
					if (welraRio==null) 
					{
						welraRio = new WelraRio();
					}
				}
				return welraRio;
			}
		}


		#region Connection_methods
		// Implemenations for various connection methods

		/// <summary>
		///     Method to connect device using ActiveSync.
		/// </summary>
		public override bool connect()
		{
			// Blocking connect, followed by a 10 ms wait before the Connected state is read.
			return connect(false,10);
		}

		/// <summary>
		///     Method to connect to device.
		/// </summary>
		/// <param name="asynConnection">(true for nonblocking connection.)</param>
		/// <param name="timeOut">Time in milliseconds to let connect() complete.</param>
		/// <returns>Returns true if asynConnection is false and device is connected.</returns>
		public override bool connect(bool asynConnection,int timeOut)
		{
			// a call to connect fist initailizes Activeysnc with a new RAPI object.
			// Activesync communicate with the device is by using RAPI calls.
			// if call to connect goes wrong here than ActiveSync is not installed.
			try
			{
				// Handlers are attached only when the RAPI object is first created. Later calls
				// reuse that object, so a callback is never subscribed twice.
				if(rapi==null)
				{
					rapi = new RAPI();
					rapi.RAPIConnected += 
						new RAPIConnectedHandler(this.rapiDeviceConnected);
					rapi.RAPIDisconnected += 
						new RAPIConnectedHandler(this.rapiDeviceDisconnected);
					rapi.ActiveSync.Active+=new ActiveHandler(this.deviceActivatedHandler);
				}

				if(asynConnection)
				{
					// Non-blocking form: this returns before the link is up, and completion is
					// reported later through RAPIConnected.
					rapi.Connect(false,-1);
				}
				else
				{
					rapi.Connect();
				}

				// Give the connection time to complete within timeout.
				Thread.Sleep(timeOut);
			}
			catch(Exception ex)
			{
				// Any failure while creating the RAPI object or connecting is treated as
				// ActiveSync being absent. The method then returns false.
				log.Error(null,ex);
				// AS is not installed on client.
				log.Error("Active Sync not installed.");
				deviceConnectedCheck = false;
				return deviceConnectedCheck;
			}
		
			// This reflects the state after the wait only. In async mode it can still be false
			// while the link completes later.
			return ((RAPI)rapi).Connected;
		}
		/// <summary>
		///     Method called when device is connected .This method is 
		///     called when RAPI objects receives a notification callback 
		///		when device is connected.
		/// </summary>
		public override void rapiDeviceConnected()
		{
			/*
			 * This method is called as notification when some RAPI
			 * object receives a deviceConnected event.
			 */
			lockConnectionEvent.WaitOne();

			try
			{
				// A repeated connect notification is ignored. The mutex is released here because
				// this early return skips the release at the end of the method.
				if(deviceConnectedCheck)
				{
					lockConnectionEvent.ReleaseMutex();
					return;
				}					
				// The registry is created before the flag is set, so a RegistryException leaves
				// the device treated as not connected and no event is raised. Handler exceptions
				// never reach the catch below, because deviceConnected catches them itself.
				melsatiaRegistry = new MelsatiaRegistry();
				deviceConnectedCheck = true;
				// if the above throws an exception device is disconnected.
				deviceConnected();
			}
			catch(RegistryException)
			{
				// log is not required
				deviceConnectedCheck = false;
			}
			lockConnectionEvent.ReleaseMutex();
		}
		/// <summary>
		///     Method called when device is disconnected .This method is 
		///     called when RAPI objects receives a notification callback 
		///		when device is disconnected.
		/// </summary>
		public override void rapiDeviceDisconnected()
		{
			lockConnectionEvent.WaitOne();
			// remember after we have finished with event we shoudl call release mutex

			deviceConnectedCheck = false;
			// The registry and flag are cleared before handlers run, so a handler that calls
			// isWelraRio or getInstallPath sees the device as gone.
			melsatiaRegistry = null;

			deviceDisconnected();
			lockConnectionEvent.ReleaseMutex();
		}
	
		/// <summary>
		/// Method to connect if already not connected.
		/// </summary>
		public override void deviceActivatedHandler()
		{
			lockConnectionEvent.WaitOne();
			// Reconnects only when no connected event has been seen and no RAPI initialisation is
			// running. This covers devices whose first sync raises activation but not connection.
			if(deviceConnectedCheck==false)
			{
				if(rapi==null || rapi.InitInProgress==false)
				{
					// The mutex stays held for the full 1000 ms sleep inside connect, so connect
					// and disconnect callbacks on other threads wait at least that long.
					connect(true,1000);
				}
			}
			lockConnectionEvent.ReleaseMutex();
		}

		/// <summary>
		///     Method to disconnect device.
		/// </summary>
		public override void disconnect()
		{
			if(isDeviceConnected())
			{
				rapi.Disconnect();
			}
		}
		#endregion //Connection_methods

		#region Data_Retrieval_methods
		/// <summary>
		///     Method to get device info object.
		/// </summary>
		public override DeviceInfo getDeviceInfo()
		{
			return deviceInfo;
		}

		/// <summary>
		///     Method to get the current storageCards object.
		/// </summary>
		/// <returns>A storageCards object.</returns>
		public override StorageCards getStorageCards()
		{
			// A new StorageCards object is built when none exists yet or when the cached one
			// reports isRapiNull. This picks up a RAPI object created after the first call.
			if(storageCards==null)
			{
				storageCards = new StorageCards(rapi);
			}
			else 
			{
				if(storageCards.isRapiNull == true)
				{
					storageCards = new StorageCards(rapi);
				}
			}		
			return storageCards;	
		}

		/// <summary>
		///     Method to get StartMenu shortcut.
		/// </summary>
		/// <returns>StartMenuLinks object.</returns>
		public override StartMenuLinks getStartMenuLinks()
		{
			// Created once and then kept. It is not rebuilt when the RAPI object changes.
			if(startMenuLinks == null)
			{
				startMenuLinks = new StartMenuLinks(rapi);
			}
			return startMenuLinks;
		}
		#endregion //DataRetrival_methods


		#region DatVerification_methods
		/// <summary>
		///     Method to check whether melsatia is running on device or not.
		/// </summary>
		/// <returns>Always false.</returns>
		public override bool isMelsatiaRunning()
		{
			// currently not implemented.
			return false;
		}
		/// <summary>
		///     Method to check whether device is connected or not.
		/// </summary>
		/// <returns>true if connected.</returns>
		public override bool isDeviceConnected()
		{
			// Returns false until connect() has created the RAPI object.
			if(rapi == null)
			{
				return false;
			}

			return ((RAPI)rapi).Connected;
		}
		/// <summary>
		///     Method to check whether device is a welrario or not.
		/// </summary>
		/// <returns>true if welrario.</returns>
		public override bool isWelraRio()
		{
			if(isDeviceConnected()==false)
				return false;
			
			if(melsatiaRegistry==null)
				return false;

			// Reads the install key from the device on every call. No value is cached.
			if(melsatiaRegistry.readDeviceInstallKey()==IDeviceSetting.INSTALLSTATUS.INSTALLED)
				return true;
			
			return false;
		}

		/// <summary>
		///     Method to check whether the option for permanently note installing
		///		melsatia on device is selected.
		/// </summary>
		/// <returns>true if never isntall option is selected.</returns>
		public override bool isNeverInstallDevice()
		{
			if(isDeviceConnected()==false)
				return false;
			
			if(melsatiaRegistry==null)
				return false;

			if(melsatiaRegistry.readDeviceInstallKey()==IDeviceSetting.INSTALLSTATUS.NEVERINSTALL)
				return true;
			
			return false;
		}


		/// <summary>
		///     Method to check whether device has a newer version or not.
		/// </summary>
		/// <returns>
		///			Returns true if device is newer version.
		/// </returns>
		public override bool isNewerVersion()
		{
			if(isDeviceConnected()==false)
				return false;
			
			// Example: \Program Files + CalroNix gives \Program
			// Files\CalroNix\Version.xml.
			String deviceVersionPath = Path.Combine(getDeviceProgramFilesFolderPath(), 
				WELRARIO_DIR)+@"\Version.xml";
			String deviceVersionId = "";

			String clientVersionPath = "";
			String clientVersionId  = "";

			// If the device has no version file, the result is false.
			if(((RAPI)rapi).DeviceFileExists(deviceVersionPath))
			{
				// copy only if device melsatia version exists in the device.
				clientVersionPath = 
					Path.Combine(Path.Combine(
					Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
					@"melsatia\sync"),"old_version.xml");
				((RAPI)rapi).CopyFileFromDevice(clientVersionPath,deviceVersionPath,true);

				// copied version file from device during last sync of the device.
				XmlDocument doc = new XmlDocument();
				// The device file is first copied over %APPDATA%\melsatia\sync\old_version.xml,
				// replacing it on every call, and then parsed from there.
				doc.Load(clientVersionPath);
				XmlElement root = doc.DocumentElement;
				foreach(XmlNode node in root.ChildNodes) 
				{
					// Any non-element child of the root, such as an XML comment, ends the check
					// with false. If several VersionID elements appear, the last one wins. The
					// name match ignores case.
					if (node.NodeType != XmlNodeType.Element)
						return false; 

					if(String.Compare(node.Name,
						"VersionID",true)==0)
					{
						deviceVersionId = Convert.ToString(node.InnerText);
					}
				}
				// version file on PC.
				doc.Load(@"DeviceInstaller\POCKETPCSDK2003\arm\Version.xml");
				// The PC version file is resolved relative to the process working directory, under
				// the fixed arm folder.
				root = doc.DocumentElement;
				foreach(XmlNode node in root.ChildNodes) 
				{
					if (node.NodeType != XmlNodeType.Element)
						return false; 

					if(String.Compare(node.Name,
						"VersionID",true)==0)
					{
						clientVersionId = Convert.ToString(node.InnerText);
					}
				}
				

				// The result is true when the device version is equal to or greater than the PC
				// version. It is false only when the PC version is strictly greater.
				ClientVersion deviceVersion = new ClientVersion(deviceVersionId);
				ClientVersion clientVersion = new ClientVersion(clientVersionId);

                // if device version is greater , network service will see any diff.
				if(clientVersion>deviceVersion)
					return false;
				else
					return true;
			}
			else
				return false;
		}
		#endregion //DeviceVerification_methods
		#region MisciMethods
		/// <summary>
		///     Method to register device for no install.
		/// </summary>
		public override void setAsNeverInstallDevice()
		{
			// Does nothing, without reporting it, when the device is disconnected or the registry
			// is absent.
			if(isDeviceConnected()!=false  && melsatiaRegistry!=null)
				melsatiaRegistry.setDeviceInstallKey(IDeviceSetting.INSTALLSTATUS.NEVERINSTALL);
		}

		/// <summary>
		///     Method to register device as welrario.
		/// </summary>
		public override bool registerAsWelraRio(string installPath)
		{
			try
			{
				if(isDeviceConnected()==false)
					return false;
			
				if(melsatiaRegistry==null)
					return false;

				// The three writes run in this order. If one throws, the entries already written
				// stay on the device and the method returns false.
				melsatiaRegistry.setDeviceInstallKey(IDeviceSetting.INSTALLSTATUS.INSTALLED);
				melsatiaRegistry.setInstallPath(installPath);
                melsatiaRegistry.setTrackingKey();
				return true;
				
			}
			catch(Exception ex)
			{
				log.Error("Unable to add registry entries on device",ex);
				return false;
			}

		}

		/// <summary>
		/// Method to get the installpath on device.
		/// </summary>
		public override string getInstallPath()
		{
			if(isDeviceConnected()==false)
				return String.Empty;
			
			if(melsatiaRegistry==null)
				return String.Empty;

			// Empty when disconnected or before a successful connected callback.
			return melsatiaRegistry.getInstallPath();
			
		}
		/// <summary>
		///     Method to clear all settings on device including device info.
		/// </summary>
		public override bool clearSettings(bool isUpgrading)
		{
			try
			{
				if(isDeviceConnected()==false)
					return false;
			
				if(melsatiaRegistry==null)
					return false;

				// Any failure while clearing is reported only as false.
				melsatiaRegistry.clearSettings(isUpgrading);
				return true;
			}
			catch(Exception)
			{
				return false;
			}

		}

		/// <summary>
		///     Method to stop all sync activities.
		/// </summary>
		public override void Stop()
		{
			// Requires that connect() has run at least once, since the RAPI object is created
			// there.
			rapi.Dispose();
		}

		/// <summary>
		///     Method to get device start menu folder path.
		/// </summary>
		public override string getDeviceStartMenuFolderPath()
		{
			return "";
		}

		/// <summary>
		///     Method to get device program files path.
		/// </summary>
		public override string getDeviceProgramFilesFolderPath()
		{
			// A fixed path, not read from the device. isNewerVersion builds its path on it.
			return @"\Program Files";
		}

		#region UnusedMethods
		/// <summary>
		/// Unused(Rapi too long). Platform is obtained through melsatiaWS call.
		/// </summary>
		public override string getPlatform()
		{
			return "PocketPCSDK2003";
		}

		/// <summary>
		/// Unused(Rapi too long). Processor is obtained through melsatiaWS call.
		/// </summary>
		public override string getProcessor(ProcessorType processorType)
		{
			// Every processor type maps to arm. The parameter does not change the result.
			string processor = "arm";
				
			switch(processorType)
			{
				default:
					processor = "arm";
					break;						
			}   
			return processor;
		}
		#endregion
		#endregion
		#region FileHandlingMethods

		/// <summary>
		///     Method to check whether file exists for the file path specified on device or not.
		/// </summary>
		/// <param name="filePath">Path of file on device.</param>
		public override bool fileExists(string filePath)
		{
			if(isDeviceConnected()!=false)
				return ((RAPI)rapi).DeviceFileExists(filePath);
			
			return false;

		}


		/// <summary>
		///     Method to create melsatia shortcut link on start menu.
		/// </summary>
		/// <param name="appName">Path of file for which link has to created.</param>
		public override bool createMelsatiaMenuShortcut(string appName)
		{
			// read prev overriden path
			String startMenuFilePath = QuaraNix.Instance().getFolderPath("StartMenu");
			// if not found read device start menu folder
			if(startMenuFilePath == String.Empty)
			{
				// A folder path saved earlier takes precedence. The device start menu is used only
				// when no path was saved. When disconnected, both are empty and the method returns
				// false.
				startMenuFilePath = getStartMenuFolderPath();
			}
			if(startMenuFilePath != String.Empty)
			{
				// Any existing shortcut is removed first so that the new link replaces it.
				if(fileExists(Path.Combine(startMenuFilePath,DeviceInstaller.MELSATIA_SHORTCUT)))
					deleteFile(Path.Combine(startMenuFilePath,DeviceInstaller.MELSATIA_SHORTCUT));
				((RAPI)rapi).CreateDeviceShortcut(Path.Combine(startMenuFilePath,DeviceInstaller.MELSATIA_SHORTCUT),appName); 
				return true;
			}

            return false;
		}

		/// <summary>
		///     Method to create melsatia shortcut link on Device program files folder.
		/// </summary>
		/// <param name="appName">Path of file for which link has to created.</param>
		public override bool createMelsatiaProgramShortcut(string appName)
		{
			// read prev overriden path
			String programFilePath = QuaraNix.Instance().getFolderPath("Programs");
			// if not found read device programs folder
			if(programFilePath == String.Empty)
			{
				// Same order as the start menu shortcut: a saved folder path first, then the
				// device Programs folder.
				programFilePath = getProgramFolderPath();
			}
			if(programFilePath != String.Empty)
			{
				if(fileExists(Path.Combine(programFilePath,DeviceInstaller.MELSATIA_SHORTCUT)))
					deleteFile(Path.Combine(programFilePath,DeviceInstaller.MELSATIA_SHORTCUT));
				((RAPI)rapi).CreateDeviceShortcut(Path.Combine(programFilePath,DeviceInstaller.MELSATIA_SHORTCUT),appName); 
				return true;
			}

            return false;
		}
		/// <summary>
		///     Method to create a directory on device which can have any type of attributes.
		/// </summary>
		/// <param name="dirPath">Path of the file to create.</param>
		public override void mkDir(string dirPath)
		{
			if(isDeviceConnected()==false)
				return;
			
			((RAPI)rapi).CreateDeviceDirectory(dirPath);			
		}

		/// <summary>
		///     Method to create a directroy on device which is hidden.
		/// </summary>
		/// <param name="dirPath">Path of the file to create.</param>
		/// <param name="hiddentrue">if true hidden else not. (relative attribute of directror).</param>
		public override void mkDir(string dirPath,bool hiddentrue)
		{
			// The directory is created first, because the attribute can be set only on a path that
			// exists.
			if(isDeviceConnected()==false)
				return;
			
			((RAPI)rapi).CreateDeviceDirectory(dirPath);			
			((RAPI)rapi).SetDeviceFileAttributes(dirPath,RAPI.RAPIFileAttributes.Hidden);
		}

		/// <summary>
		///     This method is used to create directories recursively on device.
		/// </summary>
		public override bool mkDirs(string dirPath)
		{
			try
			{
				if(isDeviceConnected()==false)
					return false;
			
				// An empty path gives false. A null path throws inside the try and also gives
				// false.
				if(dirPath.Length <= 0)
					return false;
			
				string[] dirStrArray;			
				// Example: \A\B splits into "", "A" and "B". The empty first part is skipped, then
				// \A and \A\B are created if missing.
				dirStrArray = dirPath.Split('\\');			
				string parentDirPath="";			
				foreach(string tmpdir in dirStrArray)
				{
					parentDirPath = parentDirPath + tmpdir; 		
					if(parentDirPath.Length != 0 && (fileExists(parentDirPath))== false) 		
						mkDir(parentDirPath);		
					parentDirPath = parentDirPath + "\\";		
				}
			}
			catch(Exception)
			{
				return false;
			}
			return true;
		}
		/// <summary>
		/// open the device file .
		/// </summary>
		public override bool OpenFile(string FilePath,long pos)
		{
			// OpenFile, copyBytes and CloseFile work on a single file handle held by the RAPI
			// object, so they must be called in that order for one file at a time. Failures are
			// reported only as false.
			try
			{
				if(isDeviceConnected()==false)
					return false;
				((RAPI)rapi).OpenFileOnDevice(FilePath,pos);
				return true;
			}
			catch(Exception)
			{
				return false;
			}
		}
		/// <summary>
		/// Close the device file .
		/// </summary>
		public override bool CloseFile()
		{
			try
			{
				if(isDeviceConnected()==false)
					return false;
				((RAPI)rapi).CloseFileOnDevice();
				return true;
			}
			catch(Exception)
			{
				return false;
			}
		}
		/// <summary>
		/// write the files from Desktop to the device.
		/// </summary>
		public override bool copyBytes(Byte[] buffer,int bytesread)
		{
			try
			{
				if(isDeviceConnected()==false)
					return false;
				((RAPI)rapi).WriteToFileOnDevice(buffer,bytesread);
				return true;
			}
			catch(Exception)
			{
				return false;
			}
		}
		/// <summary>
		///open the log file on the device.(used for device cold reset)/
		/// </summary>
		public override  bool OpenLogFile(string FilePath,long val)
		{
			// The log file has its own open, write and close sequence, separate from OpenFile and
			// CloseFile.
			try
			{
				if(isDeviceConnected()==false)
					return false;
				((RAPI)rapi).OpenLogFile(FilePath,val);
				return true;
			}
			catch(Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// close the log file on the device.(used for device cold reset)/
		/// </summary>
		public override bool CloseLogFile()
		{
			try
			{
				if(isDeviceConnected()==false)
					return false;
				((RAPI)rapi).CloseLogFile();
				return true;
			}
			catch(Exception)
			{
				return false;
			}
		}
		/// <summary>
		/// write the log files from Desktop to the device.Device uses this log file during cold reset
		/// </summary>
		public override bool copyLog(Byte[] buffer,int bytesread)
		{
			try
			{
				if(isDeviceConnected()==false)
					return false;
				((RAPI)rapi).WriteToLogFile(buffer,bytesread);
				return true;
			}
			catch(Exception)
			{
				return false;
			}
		}

		/// <summary>
		///     Method to copy a file from PC to Device.
		///     An existing file at targetFilePath is replaced.
		/// </summary>
		/// <param name="srcFilePath">Path of the file on PC</param>
		/// <param name="targetFilePath">Target file path on device.</param>
		/// <returns>True if successful.</returns>		
		public override bool copyFile(string srcFilePath,string targetFilePath)
		{
			if(isDeviceConnected()==false) return false;

			try
			{
				// The target is deleted before the copy. If that delete fails, the copy still runs
				// with overwrite set.
				if(fileExists(targetFilePath))
				{
					deleteFile(targetFilePath);
				}
				((RAPI)rapi).CopyFileToDevice(srcFilePath,targetFilePath,true);
			}
			catch(Exception)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		///     Method to copy a directory of the PC to the Device.
		///     This method also copies the sub directories recursively.
		/// </summary>
		/// <param name="srcDirectoryPath">Path of the folder on PC.</param>
		/// <param name="targetDirectoryPath">Target folder path on device.</param>
		/// <returns>True if successful.</returns>
		public override bool copyFileRecursively(string srcDirectoryPath,
			                                     string targetDirectoryPath)
		{
			if(isDeviceConnected()==false) return false;

			try
			{
				// This mkDir does not create parents, so the parent of the target must already
				// exist. Files are copied before subdirectories are entered.
				mkDir(targetDirectoryPath);
				DirectoryInfo dirInfo = new DirectoryInfo(srcDirectoryPath);
				FileInfo[] fileInfoList = dirInfo.GetFiles();
				// copy child files.
				foreach(FileInfo info in fileInfoList)
				{
					// The result of each file copy is not checked. A true return means the walk
					// finished without an exception.
					copyFile(info.FullName,targetDirectoryPath+ @"\"+info.Name);
				}
				// iterate child directroies.
				DirectoryInfo[] dirInfoList = dirInfo.GetDirectories();
				foreach(DirectoryInfo info in dirInfoList)
				{
					copyFileRecursively(srcDirectoryPath+ @"\"+info.Name,targetDirectoryPath+ @"\"+info.Name);
				}
			}
			catch(Exception)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// method to copy file recursively from device to client.
		/// </summary>
		public override bool copyFileRecursivelyFrom(string clientDirPath,
											         string deviceDirPath)
		{
			if(isDeviceConnected()==false) return false;
			FileList fileList = null;
			// Get all files left unprocessed.
			fileList = ((RAPI)rapi).EnumFiles(deviceDirPath + @"\*");
			if(fileList !=null )
			{
				foreach(FileInformation info in fileList)
				{
					try
					{
						((RAPI)rapi).CopyFileFromDevice(clientDirPath + @"\" + info.FileName,
							deviceDirPath + @"\" + info.FileName,true);
						((RAPI)rapi).DeleteDeviceFile(deviceDirPath + @"\"+info.FileName);
					}
					catch
					{
						
					}
				}
			}
			// Always true once connected, whatever happened to individual files.
			return true;
		}

		/// <summary>
		///     Method to copy a file from device to PC.
		/// </summary>
		/// <param name="srcFilePath">Path of the file to be exported.</param>
		/// <param name="targetFilePath">Target file path on PC.</param>
		/// <returns>True if successful.</returns>		
		public override bool copyFileFrom(string srcFilePath,string targetFilePath)
		{
			if(isDeviceConnected()==false) return false;
			
			try
			{
				if(fileExists(targetFilePath))
				{
					((RAPI)rapi).CopyFileFromDevice(srcFilePath,targetFilePath,false);
				}
			}
			catch(Exception) 
			{
				return false;
			}
			return true;
		}

		/// <summary>
		///     Method to copy a file from device to PC.
		/// </summary>
		/// <param name="srcFilePath">Path of the file to be exported.</param>
		/// <param name="targetFilePath">Target file path on PC.</param>
		/// <param name="overwrite">true to overwrite existing file</param>
		/// <returns>True if successful.</returns>		
		public override bool copyFileFrom(string srcFilePath,string targetFilePath, bool overwrite)
		{
			if(isDeviceConnected()==false) return false;
			
			try
			{
				if(fileExists(targetFilePath))
				{
					((RAPI)rapi).CopyFileFromDevice(srcFilePath,targetFilePath,overwrite);
				}
			}
			catch(Exception) 
			{
				return false;
			}
			return true;
		}


		/// <summary>
		///     Method to move a file on device.
		/// </summary>
		/// <param name="srcFilePath">Path of the file to be moved.</param>
		/// <param name="targetFilePath">Target file path on device.</param>
		/// <returns>True if successful.</returns>		
		public override bool MoveFile(string srcFilePath,string targetFilePath)
		{
			if(isDeviceConnected()==false) return false;
			try
			{
				// A missing source is not treated as an error and returns true without moving
				// anything.
				if(fileExists(srcFilePath))
				{
					((RAPI)rapi).MoveDeviceFile(srcFilePath,targetFilePath);
				}
			}
			catch(Exception)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		///     Method to delete file on device.
		/// </summary>
		/// <param name="filePath">Path of the file to be deleted.</param>
		public override bool deleteFile(string filePath)
		{
			if(isDeviceConnected()==false) return false;

			try
			{
				// A file that does not exist counts as deleted, so the method returns true.
				if(((RAPI)rapi).DeviceFileExists(filePath))
				{
					((RAPI)rapi).DeleteDeviceFile(filePath);
				}
			}
			catch(Exception)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		///     Method to remove a directory with its files on device.
		/// </summary>
		/// <param name="dirPath">Path of directory to be removed.</param>
		public override void removeDirectory(String dirPath)
		{
			if(isDeviceConnected()==false) 
				return;

			// Removes the directory together with its contents. A missing directory is skipped.
			if(fileExists(dirPath))
			{
				((RAPI)rapi).RemoveDeviceDirectory(dirPath,true);
			}
		}

		/// <summary>
		///     Method to launch melsatia on device.
		/// </summary>
		/// <param name="path">Path of the file.</param>
		public override void launchMelsatia(String path)
		{
			((RAPI)rapi).CreateProcess(path,"");
		}

		/// <summary>
		///     Method to launch any process on device.
		/// </summary>
		/// <param name="path">Path of the file.</param>
		public override bool RunProcess(String path,string CommanLine)
		{
			if(isDeviceConnected()==false) 
				return false;

			// Only RAPIException becomes false. Other exceptions reach the caller.
			try
			{
				((RAPI)rapi).CreateProcess(path,CommanLine);			
			}
			catch(RAPIException)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Method to return the storeName for the device.
		/// </summary>
		/// <param name="storeID"></param>
		/// <returns>Cards object if found else null.</returns>
		public override Cards GetStoreLabel(Guid storeID)
		{
			StorageCards storageCards = this.getStorageCards();
			ArrayList listCards = storageCards.getMelsatiaStorageCards();
			// No Melsatia storage cards means the result is null.
			if(listCards.Count<1)
				return null;
			IStore store = null;
			Hashtable cardHashTable = null;
			if((listCards.Count)>0)
			{
				cardHashTable = new Hashtable(listCards.Count);
				foreach(Cards card in listCards)
				{
					store = WelraRioStore.Instance(card);
					// Hashtable.Add throws if two cards yield the same store Id. An unknown
					// storeID looks up to null.
					cardHashTable.Add(store.Id,card);
				}
				return ((Cards)cardHashTable[storeID]);
			}
			return null;
		} 
		#endregion

		#region DataRetreiveMethods
		/// <summary>
		///     Method to get the files in a particular directory.
		/// </summary>
		/// <returns>ArrayList of filenames.</returns>
		public override ArrayList getFiles(string dirPath)
		{
			// Never returns null. The result is an empty list when disconnected or when
			// enumeration yields nothing.
			if(isDeviceConnected()==false) 
				return new ArrayList();;

			ArrayList filenames = new ArrayList(100);

			FileList fileList = null;
			fileList = ((RAPI)rapi).EnumFiles(dirPath + @"\*");
			if(fileList != null)
			{
				for(int i=0;i<fileList.Count;i++)
				{
					filenames.Add(fileList[i].FileName);
				}
				return filenames;
			}
            return new ArrayList();
		}

		/// <summary>
		///     Method to get root ProgramFiles path for the device.
		/// </summary>
		public override string getProgramFolderPath()
		{
			if(isDeviceConnected()==false) 
				return string.Empty;

			return ((RAPI)rapi).GetDeviceSystemFolderPath(SystemFolders.Programs);
		}

		/// <summary>
		///     Method to get root startmenu path for the device.
		/// </summary>
		public override string getStartMenuFolderPath()
		{
			if(isDeviceConnected()==false) 
				return string.Empty;

			string path = ((RAPI)rapi).GetDeviceSystemFolderPath(SystemFolders.Programs);
			// The start menu is taken as the parent of the Programs folder. For example,
			// \Windows\Start Menu\Programs gives \Windows\Start Menu.
			return Path.GetDirectoryName(path);
		}
        #endregion
    }
}
