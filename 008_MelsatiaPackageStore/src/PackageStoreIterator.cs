/*
 * Walks a package store's items as an IEnumerator. The first MoveNext fetches the id list from
 * AllFileIDs, and each read of Current loads that id's content through the store's getContent.
 */
namespace Melsatia.PackageStore
{
	using System;
	using System.Collections;

	public class PackageStoreIterator:IEnumerator
	{
		private PackageStore localPackageStore;
		private ArrayList fileIds;
		private IEnumerator eFileIds;
		
		public PackageStoreIterator(PackageStore ps)
		{
			this.localPackageStore = ps;
			this.fileIds = null;
			this.eFileIds = null;
		}
		
		~PackageStoreIterator()
		{
			this.localPackageStore = null;
			this.fileIds = null;
			this.eFileIds = null;
		}
		
		public  bool MoveNext()
        {
			if (this.fileIds == null || this.eFileIds == null)
			{
				this.fileIds = localPackageStore.AllFileIDs;
				this.eFileIds = fileIds.GetEnumerator();
			}
			
			return this.eFileIds.MoveNext();
		}
		
		public void Reset()
		{
			this.eFileIds.Reset();
		}
		
		public object Current
		{
			get
			{
				// Content is fetched again on every read of Current; it is not cached.
				return localPackageStore.getContent((System.String) eFileIds.Current);
			}
		}
	}
}
