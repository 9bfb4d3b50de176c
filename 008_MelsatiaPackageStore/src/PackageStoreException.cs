namespace Melsatia.PackageStore {
	
	using System;
	
	/// <summary>
	/// Raised when stored section lengths do not fit the content.
	/// </summary>
	public class PackageStoreException : System.Exception {
		
		/// <summary> * Minimal constructor. </summary>
		/// <param name="msg">the error message.
		/// </param>
		public PackageStoreException(System.String msg) : base(msg) {
		}
	}
}
