using System;
using System.Text;
using System.IO;
using DeviceClientCommunicator;
using Melsatia;
using Melsatia.Store;
using Melsatia.Subscriptions;
using log4net;
using WrapperServices;
using Utils = Melsatia.Utilities.Utils;
using Package = Melsatia.Store.Package;

namespace DeviceManager
{
	public class HandleRequests
	{
		private static readonly ILog LOG = LogManager.GetLogger(typeof(HandleRequests));
		private LinkCryptography conn;

		private byte[] buffer;
		private int bytesRead;
		private int start;
		private int length;
		private string temp="";
		private int action;
		private bool stopOperation;
	
		/// <summary>
		/// Per instance, so each connection has its own. serviceFileRequest sets it again on every
		/// path before building fullPath.
		/// </summary>
		private string baseDir;

		//to adapt the block size to the link condition
		private int MAXBUFFERSIZE;
		private int MAXTIME;
		private int MINTIME;
		private int BUFFERSIZE;
		private int MINBUFFERSIZE;

		public HandleRequests(IConnection connection, string virtualRoot, string id)
		{
			this.conn = connection as LinkCryptography;
			baseDir= virtualRoot + "\\Packages\\";
			// Halving 30000 four times gives 15000, 7500, 3750 and exactly 1875, the floor.
			// Doubling from 1875 returns exactly to 30000.
			BUFFERSIZE = MAXBUFFERSIZE = 30000; 
			// Milliseconds for one SendData call. Slower than MAXTIME halves the next block and
			// faster than MINTIME doubles it.
			MAXTIME = 109;
			MINTIME = 50;
			MINBUFFERSIZE = 1875;

		}
		
		public void Start(object o)
		{
			try
			{
                string ret = null;

				while (!stopOperation)
				{
                    buffer = conn.ReceiveData(out bytesRead);

					if (bytesRead < 1) //lost connection
					{ 
						break;
					}
					start = 0;
					// start is reset so the action is parsed from the first field. The handlers
					// then read their arguments from where this parse stopped.
					action = OwnMarshaller.getInt32(this.buffer, bytesRead, ref start, ref length, ref temp);
					switch(action)
					{
                        case ConstantManager.FILE_REQUEST:
                            serviceFileRequest();
                            // serviceFileRequest will send data, 
                            // which should be removed at the end of this while loop
                            continue;
                        case ConstantManager.INDEX_LIST_REQUEST:
                            ret = serviceIndexRequest();
                            break;
                        case ConstantManager.PKG_LIST_REQUEST:
                            ret = servicePkgStoreRequest();
                            break;
                        case ConstantManager.PACKAGE_QUERY_REQUEST:
                            ret = servicePackageListRequest();
                            break;
                        case ConstantManager.COMPACT_INDICES:
                            ret = this.getIndexListAndStartMerge();
                            break;
                        case ConstantManager.INDEX_MERGE_FILES:
                            ret = this.getIndexMergeList();
                            break;
                        default:
                            // An unknown action is echoed back, so the device still gets exactly
                            // one reply.
                            ret = action + OwnMarshaller.DELIMITER;
                            break;
						
					}

                    // Handlers return null only after an exception, which ends the loop and closes
                    // the connection.
                    if (ret == null)
                        break;
                    conn.SendData(ret);
				}
			}
			catch{}
			Stop();
		}

		public void Stop()
		{
			stopOperation=true;
			if (conn!=null)
			{
				conn.Close();
			}
		}

		/// <summary>
		/// This function sends the requested file of a package or of a merged index
		/// </summary>
		public void serviceFileRequest()
		{
			try
			{
				string reqFile="";
				OwnMarshaller.getAction(buffer, bytesRead, ref start, ref length, ref reqFile);
				// A malformed request ends the whole connection instead of getting a "not found"
				// reply.
				if (reqFile.Length==0 || reqFile.IndexOf("..")>=0)
				{
					Stop();
					return;
				}

                //
                // only first part of the request is a package Number, the second part is a file in the package package (data file or index file)
                //
				try
				{
					// A request without a backslash gives pos -1, so Substring throws and the
					// catch replies "not found".
					int pos = reqFile.IndexOf('\\',0);
					string pkgNo = reqFile.Substring(0,pos);

                    // check if this is a normal package, otherwise try to find its reallyMergedIndices file
					if (!pkgNo.Equals(MergedIndexManager.Instance.MERGEDINDEXPATH))
					{
						// get the data path of its parent
						baseDir = Melsatia.Store.StoreManager.Instance.GetPackage(pkgNo).DataPath;
						// Two trailing segments are cut from DataPath, e.g. "D:\Store\P1\Data"
						// gives "D:\Store". The request, which starts with the package number, is
						// then resolved against that.
						pos = baseDir.LastIndexOf(Path.DirectorySeparatorChar);
						baseDir = baseDir.Substring(0,pos);
                        // ignore the last part since this is a data folder and we need its parent
						pos = baseDir.LastIndexOf(Path.DirectorySeparatorChar);
						baseDir = baseDir.Substring(0,pos);
					}
					else 
					{
						// this is a reallyMergedIndices package file, get the subscription ID
						int temppos = reqFile.IndexOf('\\',pos+1);
						string subscriptionID = reqFile.Substring(pos+1,temppos-pos-1);
						Melsatia.Subscriptions.Subscription sub = StoreManager.Instance.GetSubscription(subscriptionID);
						MergeIndexObject index = MergedIndexManager.Instance.getIndex(subscriptionID);

						reqFile = reqFile.Substring(temppos+1);
                        
						if (index!=null)
						{
							// check if chaching is desired
							if(index.reallyMergedIndices)
							{
								// cache reallyMergedIndices for better performance 
								// use parent folder (of the subscriptionID) : method underscore
								baseDir = Path.Combine(sub.DataPath, MergedIndexManager.Instance.MERGEDINDEXPATH + "\\" + subscriptionID.Replace(':', '_'));
							}
							else // index was not merged
							{
								// don't cache index (386 PPC)
								baseDir = index.IndexPath;
							}
						}
						else
						{
							// no idea what to send back
							throw new Exception("Dont Have what you want!!!");
						}
					}

					// GetFullPath resolves relative segments before the containment check.
					// Comparing the raw combined strings would not catch a request that climbs out
					// of baseDir.
					// The request names the file with backslashes; the local path may use another separator.
					reqFile = reqFile.Replace('\\', Path.DirectorySeparatorChar);
					string fullPath = Path.GetFullPath(Path.Combine(baseDir,reqFile));
					string root = Path.GetFullPath(baseDir);
					if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
					{
						root += Path.DirectorySeparatorChar;
					}
					// The root ends with a separator so that a sibling folder sharing the prefix,
					// such as "Store\P12" against root "Store\P1\", cannot pass. The comparison
					// ignores case.
					if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
					{
						throw new Exception("Dont Have what you want!!!");
					}

					this.serviceFile(fullPath);
				}
				catch
				{
					this.dontHaveWhatYouWant();
					return;
				}
			}
			catch
			{
				Stop();
			}
		}

		public string serviceIndexRequest()
		{
			try
			{ 
				StringBuilder toSend = new StringBuilder();
				string pkgNo="";
				OwnMarshaller.getAction(buffer, bytesRead, ref start, ref length, ref pkgNo);
				Package pkg = StoreManager.Instance.GetPackage(pkgNo);
				string resp;
				// A missing package or folder is answered with an empty list, not an error.
				if (pkg==null || !Directory.Exists(pkg.IndexPath))
				{
					resp = marshalListOfFiles(null);
				}
				else
				{
					resp = marshalListOfFiles(Directory.GetFiles(pkg.IndexPath));
				}
				return resp;
			} 
			catch{}
			return null;
		}
	
		public string servicePkgStoreRequest()
		{
			try
			{ 
				StringBuilder toSend = new StringBuilder();
				string pkgNo="";
				OwnMarshaller.getAction(buffer, bytesRead, ref start, ref length, ref pkgNo);
				Package pkg = StoreManager.Instance.GetPackage(pkgNo);
				string resp;
				if (pkg==null || !Directory.Exists(pkg.DataPath))
				{
					resp = marshalListOfFiles(null);
				}
				else
				{
					resp = marshalListOfFiles(Directory.GetFiles(pkg.DataPath));
				}
				return resp;
			} 
			catch{}
			return null;
		}

		internal string marshalListOfFiles(string[] files)
		{
			StringBuilder toSend = new StringBuilder();
			int temp=0;
			FileInfo file;
			
			// An empty reply is the count 0 followed by a delimiter. Otherwise the reply is the
			// count, then the name and byte length of each file.
			if (files==null || files.Length==0)
			{
				toSend.Append(0);
				toSend.Append (OwnMarshaller.DELIMITER); 
				return toSend.ToString();
			}

			toSend.Append(files.Length);
			toSend.Append (OwnMarshaller.DELIMITER);
			foreach (string f in files)
			{
				temp = f.LastIndexOf(Path.DirectorySeparatorChar);
				if (temp>=0)
				{
					toSend.Append (f.Substring (temp+1));
					toSend.Append (OwnMarshaller.DELIMITER);
				
					file = new FileInfo(f);
					toSend.Append(file.Length);
					toSend.Append (OwnMarshaller.DELIMITER);
				}
			}
			return toSend.ToString();
		}

		internal void serviceFile(string srcFile)
		{
			FileStream source=null;
			try
			{
				
				if (File.Exists(srcFile))
				{
					source = File.Open(srcFile,FileMode.Open,FileAccess.Read,FileShare.Read);
				}
				else
				{
					dontHaveWhatYouWant();
					return;
				}

				// This local buffer hides the request buffer field, so sending a file leaves the
				// parsed request intact.
				byte[] buffer;
				int byteSent;
				int sTime;
				int gTime;
				bool isFirstPacket = false;	
				BUFFERSIZE = MAXBUFFERSIZE; 

				// Allocated at the maximum size, and BUFFERSIZE is clamped to it, so every later
				// Read fits.
				buffer = new byte [BUFFERSIZE];
				byteSent = source.Read(buffer, 0, BUFFERSIZE);
				Console.WriteLine("{0} {1}", srcFile, source.Length);
				// For an empty file one zero-length block is sent with total length 0. The loop
				// below then does not run.
				if (byteSent==0 && ((HttpConnection) this.conn).SendData(buffer, 0, byteSent, source.Length) < 0)
				{ 
					Stop();					
				}
				else
				{
					// send the sequence of kilobytes
					while (byteSent > 0)
					{
						sTime = System.Environment.TickCount;
						if (!isFirstPacket)
						{
							// Only the first block carries the total file length. Later blocks
							// pass -1.
							if (((HttpConnection)conn).SendData(buffer, 0, byteSent, source.Length) < 0)
							{
								Stop();
								break;
							}
							isFirstPacket = true;
						}
						else
						{
						if (((HttpConnection)conn).SendData(buffer, 0, byteSent, -1) < 0)
							{
								Stop();
								break;
							}
						}
						gTime = System.Environment.TickCount - sTime;
						
						// adjust the read size
						if (gTime > this.MAXTIME)
						{
							if (BUFFERSIZE > MINBUFFERSIZE) 
								BUFFERSIZE = BUFFERSIZE/2;
						} 
						else if (gTime < this.MINTIME)
						{
							if (BUFFERSIZE < MAXBUFFERSIZE) 
							BUFFERSIZE = BUFFERSIZE *2;
						}

						if (BUFFERSIZE > MAXBUFFERSIZE) 
							BUFFERSIZE = MAXBUFFERSIZE;

						
						byteSent = source.Read(buffer, 0, BUFFERSIZE);
						
					} 
				}
			} 
			catch (Exception ex)
			{
				LOG.Error("Error in servicing a file, ", ex);
				Console.WriteLine(ex.Message);
				conn.Close();
			}
			finally
			{
				if (source != null)
					source.Close();
			}
			return;
		}

		/// <summary>
		/// Closes the connection if the object is collected without Stop having been called.
		/// </summary>
		~HandleRequests()
		{
			this.Stop();
		}

		internal string servicePackageListRequest()   
		{	
			try 
			{
				string searchQuery="";
				OwnMarshaller.getAction(buffer, bytesRead, ref start, ref length, ref searchQuery);
                Package[] pkg = StoreManager.Instance.GetPackages(searchQuery);
				StringBuilder toSend = new StringBuilder();
				return marshalPackages(pkg, toSend);
			}
			catch{}
			return null;
		}

		internal string marshalPackages(Package[] pkg, StringBuilder sb)
		{
			long size=0;
			if (pkg == null || pkg.Length == 0)
			{
				sb.Append(0);
				sb.Append(OwnMarshaller.DELIMITER);
				return sb.ToString();
			}
			else
			{
				sb.Append(pkg.Length);
				sb.Append(OwnMarshaller.DELIMITER);
			
				foreach (Package p in pkg)
				{
                    sb.Append(p.CreationTime);
                    sb.Append(OwnMarshaller.DELIMITER);
					sb.Append(p.Number);
					sb.Append(OwnMarshaller.DELIMITER);
					try
					{
						// Size is the data folder plus the index folder. It falls back to 0 if
						// either one cannot be measured.
						size = Utils.GetFolderSize(p.DataPath) + Utils.GetFolderSize(p.IndexPath);
					}
					catch
					{
						size = 0;
					}
					sb.Append(size);
					sb.Append(OwnMarshaller.DELIMITER);
				}
			}
			return sb.ToString();
		}
		
		internal void dontHaveWhatYouWant()
		{
			((HttpConnection)conn).SendData(null,0,0, 0);
		}

	    /// <summary>
	    /// This method puts the index compaction request to the merged index manager
	    /// </summary>
	    /// <returns>the subscription ID</returns>
	    internal string getIndexListAndStartMerge()
	    {
	        string subscriptionId = string.Empty;
			int length = 0;
			OwnMarshaller.getAction(this.buffer, this.bytesRead, ref this.start, ref length, ref subscriptionId);
            // The reply is just the subscription ID. The device fetches the result later with
            // INDEX_MERGE_FILES.
            MergedIndexManager.Instance.startMerge(subscriptionId);

	        return subscriptionId;
        }

        /// <summary>
		/// This function returns the content of the mergedindex directory
		/// once the merge for the subscription has finished
		/// </summary>
		internal string getIndexMergeList()
		{
			string subscriptionId = string.Empty;
			int length = 0;
			OwnMarshaller.getAction(this.buffer, this.bytesRead, ref this.start, ref length, ref subscriptionId);
			StringBuilder toSend = new StringBuilder();

			MergeIndexObject mergeIndex = MergedIndexManager.Instance.getIndex(subscriptionId);
			if (mergeIndex != null)
			{
				// Blocks this connection's request loop until the merge signals completion. There
				// is no timeout.
				mergeIndex.mergeDone.WaitOne();
				if (mergeIndex.SuccessfullyCompleted)
				{
					toSend.Append(this.marshalListOfFiles(Directory.GetFiles(mergeIndex.IndexPath)));
				}
				else
				{
					toSend.Append(0);
					toSend.Append (OwnMarshaller.DELIMITER); 
				}
			}
			else
			{
				toSend.Append(0);
				toSend.Append (OwnMarshaller.DELIMITER); 
			}
			return toSend.ToString();
		}
	
		
	}
}
