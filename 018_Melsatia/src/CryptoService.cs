using System;

namespace Melsatia {
	public class CryptoService {
		/// <summary>
		/// Singleton instance singleton._self is static and so is only instantiated once, and the rest is just referencing it.
		/// </summary>
		private static CryptoService _self = null;
		private static object instanceLock = new object();
		public static CryptoService Instance {
			get {
				lock(instanceLock){
					if(_self == null) {
						_self = new CryptoService();
					}
					return _self;
				}
			}
		}
		
		private RC4 encryptor, decryptor;
		private byte[] encryptionKey, decryptionKey;
		/// <summary>
		/// Sets the encryption key.
		/// </summary>
		/// <value>The encryption key.</value>
		public byte[] EncryptionKey {
			set {
				lock(encryptor) {
					if (encryptionKey != null){
						encryptor.Close(); //Reset the encryption key by closing and reinitialising
					}
					encryptionKey = value;
					encryptor.Initialize(encryptionKey, null);
				}
			}
		}
		
		/// <summary>
		/// Sets the decryption key.
		/// </summary>
		/// <value>The decryption key.</value>
		public byte[] DecryptionKey {
			set {
				lock (decryptor) {
					if (decryptionKey != null){
						decryptor.Close();
					}
					decryptionKey = value;
					decryptor.Initialize(decryptionKey, null);
				}
			}
		}
		
		public CryptoService() {
			encryptor = new RC4();
			decryptor = new RC4();
		}

		/// <summary>
		/// Encrypt the specified plaintext.
		/// </summary>
		/// <param name="plaintext">Plaintext.</param>
		public void Encrypt(ref byte[] plaintext) {
			if(encryptionKey == null) {
				throw new Exception("Encryption key not set");
			}
			lock(encryptor) {
				//Call the Process method on our underlying crypto provider to encrypt the data
				encryptor.Process(ref plaintext);
			}
		}
		
		/// <summary>
		/// Decrypt the specified ciphertext, for the specified length
		/// </summary>
		/// <param name="ciphertext">Ciphertext.</param>
		/// <param name="length">Length.</param>
		public void Decrypt(ref byte[] ciphertext, int length) {
			if (decryptionKey == null) {
				throw new Exception("Decryption key not set");
			}
			lock (decryptor) {
				//Call the process method on our underlying crypto provider to decrypt the data
				decryptor.Process(ref ciphertext, length);
			}
		}
	}
}
