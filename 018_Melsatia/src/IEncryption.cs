/*
 * Declares the contracts for a cipher provider and a decrypting or verifying provider: set up with
 * a key and options, transform data in place through a ref array, and reset with Close. Options is
 * an untyped object so each algorithm can read its own settings.
 */
namespace Melsatia
{
	/// <summary>
	/// Access to all encryption providers should occur via classes providing interface IEncryptionProvider
	/// so that the method to generate a key and to define the return type is not overloaded (and we can't know
	/// about different options as they are defined in many ways by different algorythms)
	/// </summary>
	public interface IEncryptionProvider
	{
		void Initialize(byte[] key, object options);
		void Process(ref byte[] data);
		void Close();
		byte[] GenerateKey(object options);
		byte[] Hash(byte[] data);
	}
	
	/// <summary>
	/// Decryption providers should provide an interface to the Verify Hash Mechanism seperately to the IEncryptionProvider
	/// since it is implemented not only for post decryption hash verification, but also data integrity verification in the case
	/// that a provider does not need to decrypt as in the case of PKI, such that an EncryptionProvider can use the DecryptionProvider
	/// </summary>
	public interface IDecryptionProvider
	{
		void Initialize(byte[] key, object options);
		void Process(ref byte[] ciphertext);
		void Close();
		bool VerifyHash(byte[] data, byte[] hash);
	}
}
