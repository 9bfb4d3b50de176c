/*
 * Downloads and installs one language resource pack and reports progress to other threads. A
 * caller names the culture with SetLanguageForFetchingPack, runs FetchLanguagePack, then polls
 * DownloadStatus, DownloadComplete and DownloadSuccessful or waits for the Alarm event.
 * FetchLanguagePack raises Alarm exactly once on every exit path. The status text and the done and
 * failed flags are read and written only under the objStatusChange lock, and reset clears them for
 * another run.
 */
namespace Melsatia.WebServer.Requests.Handler
{
    using System;
    using System.IO;
    using System.Text;
    using System.Security.Cryptography;
    using System.Reflection;
    
    using log4net;

    using Melsatia.Utilities;
    using Melsatia.Globalization;
    using Melsatia.Installer;
    using Melsatia.Settings;
    using Melsatia.Store;

    public class GetLanguageResource
    {
        public delegate void AlarmEventHandler(object sender, EventArgs e);
        private static readonly ILog LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private const string LANGUAGE_RESOURCE_DIR = "LanguageResources";
        private const string MELSATIA_FOLDER = "Melsatia";

        /// <summary>
        /// Set by SetLanguageForFetchingPack and reset; unlike the status fields it is not read or
        /// written under the lock.
        /// </summary>
        private string fetchLanguageCulture = string.Empty;
        private string languageDownloadStatus = string.Empty;
        private object objStatusChange = new object();
        private bool done = false;
        private bool failed = false;

        public string DownloadStatus
        {
            get 
            {
                string downloadStatus;

                lock (this.objStatusChange)
                {
                    downloadStatus = this.languageDownloadStatus;
                }

                return downloadStatus;
            }
        }

        public bool DownloadComplete
        {
            get 
            {
                bool downloadComplete;

                lock (this.objStatusChange)
                {
                    downloadComplete = this.done;
                }

                return downloadComplete;
            }
        }

        /// <summary>
        /// failed starts false, so this reads true before any attempt finishes; check
        /// DownloadComplete first.
        /// </summary>
        public bool DownloadSuccessful
        {
            get 
            {
                bool downloadSuccessful;

                lock (this.objStatusChange)
                {
                    downloadSuccessful = !this.failed;
                }

                return downloadSuccessful;
            }
        }

        public string DownloadLanguageCulture
        {
            get { return this.fetchLanguageCulture; }
        }

        public void reset()
        {
            this.fetchLanguageCulture = string.Empty;

            lock (this.objStatusChange)
            {
                this.languageDownloadStatus = string.Empty;
                this.done = false;
                this.failed = false;
            }
        }

        public void SetLanguageForFetchingPack(string languageCulture)
        {
            this.fetchLanguageCulture = languageCulture;
        }

        public event AlarmEventHandler Alarm;

        protected virtual void OnAlarm(EventArgs e)
        {
            // Copying the delegate to a local first means a handler removed between the null check
            // and the call cannot leave it null.
            AlarmEventHandler handler = this.Alarm;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        public void FetchLanguagePack()
        {
            // A culture whose resources are already present is reported as downloaded without
            // fetching, and the Alarm still fires.
            if (Melsatia.Utilities.LanguageInformation.isLanguageResourcesAvailable(this.fetchLanguageCulture))
            {
                LOG.Info(this.fetchLanguageCulture + " already available");

                lock (this.objStatusChange)
                {
                    this.done = true;
                    this.languageDownloadStatus = string.Format(Resource.Instance.GetString("downloaded"), LanguageList.getNameFromCultureInfo(this.fetchLanguageCulture));
                }
 
                EventArgs e = new EventArgs();
                this.OnAlarm(e);
                return;
            }

            lock (this.objStatusChange)
            {
                this.languageDownloadStatus = string.Format(Resource.Instance.GetString("downloading"), LanguageList.getNameFromCultureInfo(this.fetchLanguageCulture));
            }

            string tarFile = string.Empty;

            try
            {
                    UpgradeManager upgradeManager = new UpgradeManager();
                    // U3 placement is passed to the upgrade manager as a flag before the fetch.
                    if (Melsatia.Utilities.MelsatiaLocation.Instance.LocationForMelsatia == Location.U3)
                    {
                        upgradeManager.setU3Flag(true);
                    }

                    // Returns the path of the fetched archive; an exception here marks the run
                    // done and failed, sets the DownloadFailed status and raises Alarm.
                    tarFile = upgradeManager.FetchLanguagePack(this.fetchLanguageCulture, MelsatiaAppSettings.Instance.Proxy);
                    LOG.Info(this.fetchLanguageCulture + " Fetched languageResource file");
            }
            catch (Exception)
            {
                lock (this.objStatusChange)
                {
                    this.done = true;
                    this.failed = true;
                    this.languageDownloadStatus = string.Format(Resource.Instance.GetString("DownloadFailed"), LanguageList.getNameFromCultureInfo(this.fetchLanguageCulture));
                    LOG.Error(this.fetchLanguageCulture + " download failed");
                }

                EventArgs ex1 = new EventArgs();
                this.OnAlarm(ex1);
                return;
            } 

            // A null or empty archive path is treated like a thrown error: done and failed are
            // set, the status reads DownloadFailed and Alarm fires.
            if ((tarFile == null) || tarFile.Equals(string.Empty))
            {
                lock (this.objStatusChange)
                {
                    this.done = true;
                    this.failed = true;
                    this.languageDownloadStatus = string.Format(Resource.Instance.GetString("DownloadFailed"), LanguageList.getNameFromCultureInfo(this.fetchLanguageCulture));
                    LOG.Info(this.fetchLanguageCulture + " language resource download failed");
                }
    
                EventArgs e2 = new EventArgs();
                this.OnAlarm(e2);
                return;
            }

            bool result = false;
            string path = string.Empty;

            try
            {
                Inflator inflator = null;

                LOG.Info(this.fetchLanguageCulture + " -- untaring ");

                if (File.Exists(tarFile))
                {
                    inflator = new Inflator();
                    path = string.Empty;
                    // The archive is unpacked into LanguageResources under the Melsatia folder of
                    // the data path, and is deleted afterwards whether extraction succeeded or
                    // failed.
                    result = inflator.UnTarGz(tarFile, Path.Combine(Path.Combine(DataPath.Instance.GetDataPath(), MELSATIA_FOLDER), LANGUAGE_RESOURCE_DIR));
			
                    if (result == true)
                    {
                        LOG.Info(this.fetchLanguageCulture + " extracted");

                        if (File.Exists(tarFile))
                        {
                            File.Delete(tarFile);
                        }
                    }
                    else
                    {
                        LOG.Error("Uncompresss Failed for file: " + tarFile + " does not exists.\nLanguage Resoucr not nownloaded completely ");
                        File.Delete(tarFile);

                        lock (this.objStatusChange)
                        {
                            this.done = true;
                            this.failed = true;
                            this.languageDownloadStatus = string.Format(Resource.Instance.GetString("DownloadFailed"), LanguageList.getNameFromCultureInfo(this.fetchLanguageCulture));
                        }

                        EventArgs e = new EventArgs();
                        this.OnAlarm(e);

                        return;
                    }

                    // done is set only after extraction succeeded, so a poller never sees the
                    // downloaded status before the files are in place.
                    lock (this.objStatusChange)
                    {
                        this.done = true;
                        this.languageDownloadStatus = string.Format(Resource.Instance.GetString("downloaded"), LanguageList.getNameFromCultureInfo(this.fetchLanguageCulture));
                    }
				
                    LOG.Info(this.fetchLanguageCulture + " upating language resource");
                }
                else
                {
                    // A missing archive marks the run failed but, unlike the other failure paths,
                    // does not return early; it falls through to the single Alarm at the end.
                    lock (this.objStatusChange)
                    {
                        this.done = true;
                        this.failed = true;
                        this.languageDownloadStatus = string.Format(Resource.Instance.GetString("DownloadFailed"), LanguageList.getNameFromCultureInfo(this.fetchLanguageCulture));
                    }
                }
            }
            catch (Exception)
            {
                // Exceptions from extraction or deletion are also reported as DownloadFailed; the
                // catch only sets state, and the final Alarm still runs.
                lock (this.objStatusChange)
                {
                    this.done = true;
                    this.failed = true;
                    this.languageDownloadStatus = string.Format(Resource.Instance.GetString("DownloadFailed"), LanguageList.getNameFromCultureInfo(this.fetchLanguageCulture));
                }
            }

            EventArgs e1 = new EventArgs();
            this.OnAlarm(e1);
        }
    }
}
