/*
 * Enumerates every page of a package store. The id list is fetched from AllFileIDs on the first
 * MoveNext, and each read of Current loads the page through the store's getContent, so
 * decompression runs on every access. Reset needs an earlier MoveNext, because the id enumerator
 * is created there.
 */
using System;
using System.Collections;

namespace Melsatia.PackageStore {

	/// <summary>
	/// The iterator used for iterating over a package store.
	/// </summary>
    public class PackageStoreIterator : IEnumerator {

        private PackageStore localPackageStore = null;
        private ArrayList fileIds = null;
        private IEnumerator eFileIds = null;


		/// <summary>
		/// Creates a package store iterator.
		/// </summary>
		/// <param name="ps">Package store</param>
        public PackageStoreIterator(PackageStore ps) {
            localPackageStore = ps;
            fileIds = null;
            eFileIds = null;
        }
		~PackageStoreIterator() {
			localPackageStore = null;
			fileIds = null;
			eFileIds = null;
		}

		/// <summary>
		/// Moves iterator to the next data container
		/// </summary>
		/// <returns></returns>
        public bool MoveNext() {
            if((fileIds==null) || (eFileIds==null)) {
                fileIds = localPackageStore.AllFileIDs;
                eFileIds = fileIds.GetEnumerator();
            }
            return eFileIds.MoveNext();
        }

		/// <summary>
		/// Resets iterator.
		/// </summary>
        public void Reset() {
            eFileIds.Reset();
        }

		/// <summary>
		///	Current file in the iteration
		/// </summary>
        public Object Current {
            get {
				// Each access reads the page from the store again.
				return localPackageStore.getContent((string)eFileIds.Current);
            }
        }

    }
}
