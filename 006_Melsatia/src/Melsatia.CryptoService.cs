/*
 * Exposes one process-wide CryptoService holding separate RC4 instances for encrypting and
 * decrypting, each keyed through its own write-only property. Setting a key closes any earlier
 * setup and reinitializes that cipher. Encrypt and Decrypt throw until the matching key has been
 * set.
 */
using System;

namespace Melsatia
{
	public class CryptoService
	{
		// Singleton
		private static CryptoService _self = null;
		private static object instanceLock = new object();
		public static CryptoService Instance {
			get {
				lock (instanceLock) {
					if (_self == null) {
						_self = new CryptoService();
					}
					return _self;
				}
			}
		}
		private CryptoService ()
		{
			encryptor = new RC4();
			decryptor = new RC4();
		}
		#region Class 'Properties' / 'initialisers'
		private RC4 encryptor;
		private RC4 decryptor;
		private byte[] encryptionKey = null;
		private byte[] decryptionKey = null;
		/// <summary>
		/// Each assignment restarts the encryptor's keystream from the new key. The lock makes
		/// Encrypt wait until reinitialization has finished.
		/// </summary>
		public byte[] EncryptionKey {
			set {
				lock(encryptor) {
					if (encryptionKey != null) {
						encryptor.Close();
					}
					encryptionKey = value;
					encryptor.Initialize(encryptionKey, null);
				}
			}
		}
		public byte[] DecryptionKey {
			set {
				lock(decryptor) {
					if (decryptionKey != null) {
						decryptor.Close();
					}
					decryptionKey = value;
					decryptor.Initialize(decryptionKey, null);
				}
			}
		}
		#endregion
		#region Public functions
		public void Encrypt(ref byte[] plaintext) {
			if (encryptionKey == null) {
				throw new Exception("Encryption key not set");
			}
			lock (encryptor) {
				encryptor.Process(ref plaintext);
			}
		}
		public void Decrypt(ref byte[] ciphertext, int length) {
			if (decryptionKey == null) {
				throw new Exception("Decryption key not set");
			}
			lock (decryptor) {
				decryptor.Process(ref ciphertext, length);
			}
		}
		#endregion
	}
}
