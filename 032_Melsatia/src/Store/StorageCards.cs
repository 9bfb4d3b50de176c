/*
 * Sorts memory cards into those that hold a Melsatia store and those that don't, looking both at
 * cards on a device reached through the RAPI link and at cards on the local machine. Device cards
 * come from getAllDeviceStorageCards, which lists root folders carrying the storage-card
 * attribute. Each public query then probes for store.xml or store1.xml under the Melsatia folder
 * and wraps the matches in Cards objects. Device entries are added before local ones, and the
 * local scan runs even when there is no RAPI object. Nothing is cached, so every call repeats the
 * file checks.
 */
using System;
using System.IO;
using System.Collections;
using OpenNETCF.Desktop.Communication;
using System.Threading;
using Melsatia.SystemInfo;


namespace Melsatia.Store
{
    /// <summary>
    /// Classifies memory cards on a connected device (through RAPI) and on the local machine by
    /// whether they hold a store.xml or store1.xml under the Melsatia folder.
    /// </summary>
    public class StorageCards
    {
        /// <summary>
        /// Attribute bits tested together: a root entry with attributes 272 (16 + 256) counts as a
        /// card, while one with only 16 is an ordinary folder and is skipped.
        /// </summary>
        private const int DirectoryAttribute = 16;
        private const int StorageCardAttribute = 256;

        /// <summary>
        /// May be null; every device query checks this first and then reports local cards only.
        /// </summary>
        private RAPI rapi = null;

        /// <summary>
        /// Folder name placed between a card root and store.xml or store1.xml in every probe.
        /// </summary>
        private  readonly string MELSATIACONTENTDIRECTORY = "Melsatia";
        

        public StorageCards(RAPI rapi)
        {
            this.rapi = rapi;            
        }

        /// <summary>
        /// Lets callers tell whether device cards can be queried at all.
        /// </summary>
        public bool isRapiNull
        {
            get 
            {
                return this.rapi == null;
            }
        }

        /// <summary>
        /// Returns the folder names of device cards without any store check. It gives an empty
        /// list, never null, when there is no RAPI object or no live connection.
        /// </summary>
        private ArrayList getAllDeviceStorageCards()
        {
            if (rapi == null)
                return new ArrayList();

            ArrayList cardsWithMelsatia = new ArrayList();

            if (!rapi.Connected)
                return cardsWithMelsatia;

            
            if (rapi.Connected)
            {
                // Pattern for the device root, so only top-level entries are enumerated.
                string command = @"\*.*";

                FileList fileList = rapi.EnumFiles(command);
                if (fileList != null)
                {
                    foreach (FileInformation fileInformation in fileList)
                    {

                        // Both bits must be set; see the attribute constants.
                        if ((fileInformation.FileAttributes & DirectoryAttribute) == DirectoryAttribute
                            && ((fileInformation.FileAttributes & StorageCardAttribute) == StorageCardAttribute)
                            )
                        {
                            cardsWithMelsatia.Add(fileInformation.FileName);
                        }
                    }
                }

            }


            return cardsWithMelsatia;
        }

        /// <summary>
        /// A device card qualifies when either store file exists, unless the marker file sits in
        /// its root. Local cards qualify on the store files alone, without the marker check.
        /// </summary>
        public ArrayList getMelsatiaStorageCards()
        {

            ArrayList cardWithMelsatia = new ArrayList(); 

            if (rapi != null)
            {
                ArrayList allStorageCards = getAllDeviceStorageCards();

                if (rapi.Connected)
                {
                     foreach (string fileName in allStorageCards)
                     {
                         // We assume \[deviceCard]\Melsatia\store.xml

                         if (rapi.DeviceFileExists(@"\" + fileName + @"\" + MELSATIACONTENTDIRECTORY + @"\" + "store.xml")
                             ||  rapi.DeviceFileExists(@"\" + fileName + @"\" + MELSATIACONTENTDIRECTORY + @"\" + "store1.xml" )

                             )
                         {
                             // A card root holding ##dontaskmeagainMelsatia## is left out even
                             // though it has a store.
                             if (!rapi.DeviceFileExists(@"\" + fileName + @"\" + "##dontaskmeagainMelsatia##"))
                             {
                                 // The entry is the bare folder name, e.g. Storage Card for the
                                 // probe path \Storage Card\Melsatia\store.xml.
                                 cardWithMelsatia.Add(new Cards(fileName, CardType.DeviceCard));
                             }
                         }
                     }
                     

                    
                }
            }


            {
                // Runs whether or not a device is attached, so the result can mix device and local
                // cards.
                ArrayList storageCards = StorageMediaDetection.Instance.ListMemoryCards();
                foreach (StorageMediaInfo smi in storageCards)
                {
                    if (System.IO.File.Exists(smi.DriveName + @"\" + MELSATIACONTENTDIRECTORY + @"\" + "store.xml")
                        || System.IO.File.Exists(smi.DriveName + @"\" + MELSATIACONTENTDIRECTORY + @"\" + "store1.xml")
                        
                        )
                    {
                        cardWithMelsatia.Add(new Cards(smi.DriveName, CardType.LocalCard));

                    }
                }
            }

            return cardWithMelsatia;
        }

        /// <summary>
        /// A card counts as free of Melsatia only when neither store file nor the marker file is
        /// present. Marked device cards therefore appear in neither this list nor
        /// getMelsatiaStorageCards.
        /// </summary>
        public ArrayList getNonMelsatiaStorageCards()
        {

            ArrayList cardWithoutMelsatia = new ArrayList();
            if (rapi != null)
            {
                ArrayList allStorageCards = getAllDeviceStorageCards();

                if (rapi.Connected)
                {
                    foreach (string fileName in allStorageCards)
                    {
                        // We assume \[deviceCard]\Melsatia\store.xml




                        if (!rapi.DeviceFileExists(@"\" + fileName + @"\" + MELSATIACONTENTDIRECTORY + @"\" + "store.xml")
                            && !rapi.DeviceFileExists(@"\" + fileName + @"\" + "##dontaskmeagainMelsatia##")
                            && !rapi.DeviceFileExists(@"\" + fileName + @"\" + MELSATIACONTENTDIRECTORY + @"\" + "store1.xml")

                            )
                        {
                            cardWithoutMelsatia.Add(new Cards(fileName, CardType.DeviceCard));
                        }
                    }

                }



            }


            {

                ArrayList storageCards = StorageMediaDetection.Instance.ListMemoryCards();

                foreach (StorageMediaInfo smi in storageCards)
                {
                    // Here the local marker file is checked too, at the drive root.
                    if (!System.IO.File.Exists(smi.DriveName + @"\" + MELSATIACONTENTDIRECTORY + @"\" + "store.xml")
                        && !System.IO.File.Exists(smi.DriveName + @"\##dontaskmeagainMelsatia##")
                        && !System.IO.File.Exists(smi.DriveName + @"\" + MELSATIACONTENTDIRECTORY + @"\" + "store1.xml")
                        )
                    {
                        smi.FreeSpace = (long)smi.FreeSpace;
                        smi.TotalSpace = (long)smi.TotalSpace;

                        // Only these local entries carry free and total space, passed as strings;
                        // device entries use the name-and-type constructor.
                        cardWithoutMelsatia.Add(new Cards(smi.DriveName, smi.FreeSpace.ToString(), smi.TotalSpace.ToString(), CardType.LocalCard));
                    }
                }
            }
            return cardWithoutMelsatia;
        }

        /// <summary>
        /// Unlike getNonMelsatiaStorageCards, this ignores the marker file and tries to connect
        /// first when a RAPI object exists.
        /// </summary>
        public ArrayList getallNonMelsatiaStorageCards()
        {

            ArrayList cardWithoutMelsatia = new ArrayList();
            if(rapi != null)
            {                
                // A single connection attempt. If it has not succeeded after the one-second pause,
                // getAllDeviceStorageCards returns an empty list and only local cards are
                // reported.
                if (!rapi.Connected)
                {
                    rapi.Connect(false, -1);
                    Thread.Sleep(1000);
                }

                ArrayList allStorageCards = getAllDeviceStorageCards();
                if (rapi.Connected)
                {
                    foreach (string fileName in allStorageCards)
                    {
                        // We assume \[deviceCard]\Melsatia\store.xml
                        
                        if (!rapi.DeviceFileExists(@"\" + fileName + @"\" + MELSATIACONTENTDIRECTORY + @"\" + "store.xml")                            
                            && !rapi.DeviceFileExists(@"\" + fileName + @"\" + MELSATIACONTENTDIRECTORY + @"\" + "store1.xml")

                            )
                        {
                            cardWithoutMelsatia.Add(new Cards(fileName, CardType.DeviceCard));
                        }
                    }

                }
            }

            {
                // Local cards get no space figures here, unlike in getNonMelsatiaStorageCards.
                ArrayList storageCards = StorageMediaDetection.Instance.ListMemoryCards();
                foreach (StorageMediaInfo smi in storageCards)
                {
                    if (!System.IO.File.Exists(smi.DriveName + @"\" + MELSATIACONTENTDIRECTORY + @"\" + "store.xml")                        
                        && !System.IO.File.Exists(smi.DriveName + @"\" + MELSATIACONTENTDIRECTORY + @"\" + "store1.xml")
                        )
                    {
                        cardWithoutMelsatia.Add(new Cards(smi.DriveName, CardType.LocalCard));
                    }
                }
            }
            return cardWithoutMelsatia;
        }

        /// <summary>
        /// Rebuilds the full Melsatia list on each call, querying the device and local drives
        /// again. Contains compares by Equals, so the outcome depends on how Cards defines
        /// equality.
        /// </summary>
        public bool IsMelsatiaCardPresent(Cards card)
        {

            ArrayList cardList = getMelsatiaStorageCards();
            return cardList.Contains(card);
        }

    }
}
