/*
 * Defines the two halves of a pluggable cipher contract: one side turns plaintext into ciphertext
 * and the other reverses it. A provider is set up with Initialize and a key before any Process
 * call, and Close releases its state, so Initialize must run again before further use. Process
 * works on the caller's buffer through a ref parameter, so the result replaces what the caller
 * passed in. One class may implement both interfaces, since their shared members have the same
 * signatures.
 */
namespace Melsatia
{
	#region Crypto Provider Interfaces
	/// <summary>
	/// Encrypting side. Besides transforming data, it exposes key generation and hashing. The
	/// options argument of Initialize and GenerateKey is untyped, so each provider decides what it
	/// accepts.
	/// </summary>
	public interface IEncryptionProvider
	{
		/// <summary>
		/// Initializes the encryption provider.
		/// </summary>
		/// <param name="key">A byte array containing the encryption key.</param>
		/// <param name="options">Configuration options that are dependent upon the security provider.</param>
		void Initialize (byte[] key, object options);

		/// <summary>
		/// [ byte[] plaintext ]<br/>
		/// Encrypts some data, using in-memory buffers to maximize performance.<br/>
		/// To use the function, first chink plaintext data into the byte array<br/>
		/// "data". When the function returns, the converted ciphertext will be<br/>
		/// the contents of the array.
		/// </summary>
		/// <param name="data">A byte array containing the data to encrypt.</param>
		void Process (ref byte[] data);

		/// <summary>
		/// Closes an encryption or decryption provider and any allocated resources.
		/// </summary>
		void Close ();
		
		/// <summary>
		/// Generates a cipher key using the algorithm's default key size.
		/// </summary>
		/// <param name="options">Configuration options that are dependent upon the security provider.</param>
		/// <returns>A byte array containing the generated cipher key.</returns>
		byte[] GenerateKey (object options);
		
		/// <summary>
		/// Hashes a given piece of data and returns the hash code.
		/// </summary>
		/// <param name="data">A byte array of data to hash.</param>
		/// <returns>A byte array containing the generated hash code.</returns>
		byte[] Hash (byte[] data);
	}

	/// <summary>
	/// Decrypting side. Instead of producing hashes, it checks data against a supplied hash through
	/// VerifyHash. Its Process parameter is named ciphertext but follows the same in-place ref
	/// rule.
	/// </summary>
	public interface IDecryptionProvider
	{
		/// <summary>
		/// Initializes the decryption provider.
		/// </summary>
		/// <param name="key">A byte array containing the decryption key.</param>
		/// <param name="options">Configuration options that are dependent upon the security provider.</param>
		void Initialize (byte[] key, object options);

		/// <summary>
		/// [ byte[] ciphertext ]<br/>
		/// Decrypts some data, using in-memory buffers to maximize performance.<br/>
		/// To use the function, first chink ciphertext data into the byte array<br/>
		/// "ciphertext". When the function returns, the converted plaintext will be<br/>
		/// the contents of the array.
		/// </summary>
		/// <param name="ciphertext">A byte array containing the data to decrypt.</param>
		void Process (ref byte[] ciphertext);

		/// <summary>
		/// Closes an encryption or decryption provider and any allocated resources.
		/// </summary>
		void Close ();
		
		/// <summary>
		/// Verifys data integrity using the algorithm's VerifyHash functionality.
		/// </summary>
		/// <param name="data">A byte array containing the data to compute a hash on.</param>
		/// <param name="hash">A byte array containing the hash to verify against the data.</param>
		/// <returns>true if the hash was verified, false of the verification failed.</returns>
		bool VerifyHash (byte[] data, byte[] hash);
	}
	#endregion
}
