/*
 * Implements the RC4 stream cipher behind both provider interfaces. Initialize builds a 256-entry
 * permutation from the key and then throws away 1024 keystream bytes. Process draws one keystream
 * byte per data byte and XORs it in, so the same call both encrypts and decrypts. The indices and
 * the permutation last between calls, so each output depends on every byte processed since
 * Initialize. Close drops the table until the next Initialize.
 */
using System;

namespace Melsatia {
	/// <summary>
	/// The Rivest Cipher 4 "Ron's Code 4" or "Rivest Cipher 4"
	/// 
	/// Notable in it's speed, and small look up tables, at the moment is factored to
	/// take a key up to 255 bytes, so using an SHA-2 "512" digest as the seed, could
	/// provide a key exactly 64 bytes long... which could be used twice...
	/// </summary>
	public class RC4 : IEncryptionProvider, IDecryptionProvider {
		private byte[] key;
		private byte[] State;
		/// <summary>
		/// i and j are the cipher's two indices, and because they are bytes they wrap at 256 on
		/// their own.
		/// </summary>
		private byte i;
		private byte j;
		private byte keylength;
		/// <summary>
		/// k is a loop counter shared by Process and GetKeystreamBytes.
		/// </summary>
		private int k;
		private byte placeholder;
		private bool initialized;
		
		/// <summary>
		/// Sets the key used to ecrypt/seed the stream, and creates an up-to-date keystream
		/// Sets the object into an initialized state, so that steram can be encrypted or decrypted
		/// </summary>
		/// <param name="key">Key.</param>
		public void Initialize (byte[] key, object options)
		{
			State = new byte[256];
			lock (State) {
				this.key = key;
				// Convert.ToByte throws an OverflowException for a key longer than 255 bytes. An
				// empty key gives a keylength of zero, which makes the modulo in
				// SetupInternalState divide by zero.
				keylength = Convert.ToByte(key.Length);
				// setup the state vector table
				SetupInternalState ();
				// ignore the first 1024 bytes of the keystream to avoid
				// attacks on the start of the keystream
				SetupKeystream (1024);
			}
			initialized = true;
		}

		/// <summary>
		/// Uses the keystream to encrypt data
		/// Because the stream cipher uses an XOR (^=) operation to encrypt, a simple
		/// call to this "Process" method, originally intended to encrypt data,
		/// can then be reused to process decryption of the data
		/// 
		/// Because of the above mentioned decryption use, the array "data" is passed by reference
		/// to preserve data integrity in the calling Encryptor!!
		/// </summary>
		/// <param name="data">Data to encrypt</param>
		public void Process (ref byte[] data)
		{
			if (!initialized) {
				throw new Exception ("RC4 Encryption service not initialised");
			}
			int datalength = data.Length;
			byte[] hognose = GetKeystreamBytes (datalength);

			//Iterate accross the data array and XOR each byte with the keystream
			for (k = 0; k < datalength; k++) {
				data [k] ^= hognose [k];
			}
		}
		
		public void Process(ref byte[] data, int length) {
			if (!initialized) {
				throw new Exception ("RC4 Encryption service not initialised");
			}
			int datalength = length; //Allows us to specify how much data to process
			byte[] hognose = GetKeystreamBytes (datalength);
			
			//Iterate accross the data array and XOR each byte with the keystream
			for (k = 0; k < datalength; k++) {
				// Bytes at index length and beyond are left unchanged.
				data [k] ^= hognose [k];
			}
		}
		
		/// <summary>
		/// Clears the internal state, and sets object to uninitialized state.
		/// </summary>
		public void Close ()
		{
			State = null;
			// SetupKeystream also resets i and j, so reinitializing after Close starts from the
			// same point as a new object.
			i = j = 0x0;
			k = 0x0;
			initialized = false;
		}

		public byte[] GenerateKey (object options)
		{
			throw new Exception ("The method or operation is not implemented.");
		}

		public byte[] Hash (byte[] data)
		{
			throw new Exception ("The method or operation is not implemented.");
		}

		public bool VerifyHash (byte[] data, byte[] hash)
		{
			throw new Exception ("The method or operation is not implemented.");
		}
		
		private void SetupInternalState ()
		{
			// RC4 is based on a substitution box based on a pseudo-random
			// initial setup with the first byte set to the number 0 and
			// incremented for each up to 255
			for (i = (byte)0; i <= (byte)255; i++) {
				State [i] = i;
				if (i == (byte)255)
					break;//break on last iteration to avoid unnessary
            //loosing main loop variable i if we used i <= 255;
			}

			// We set j with a placeholder key value based on i
			//
			// We then swap the position of the values in the state array
			// based on the j index, basically just moving the key value i
			// to a position represented by the actual key
			//
			// This is then done for each index between 0 and 255
			j = (byte)0;
			for (i = (byte)0; i <= (byte)255; i++) {
				// Each step mixes in one key byte, cycling through the key; with a 16-byte key, i
				// = 20 uses key[4].
				j = (byte)((j + State [i] + key [i % keylength]) & 255);
				Swap (ref State [i], ref State [j]);
				// A byte can never exceed 255, so this break is the only way out of the loop.
				if (i == (byte)255)
					break;//break on last iteration to avoid unnessary
            //loosing main loop variable i if we used i <= 255;
			}
		}

		/// <summary>
		/// Generic Swap function to swap two byte data types
		/// </summary>
		/// <param name="p">Byte to swap</param>
		/// <param name="p_2">Byte to swap</param>
		private void Swap (ref byte p, ref byte p_2)
		{
			placeholder = p;
			p = p_2;
			p_2 = placeholder;
		}

		private void SetupKeystream (int ignoreBytes)
		{
			// Resetting both indices here means the discarded bytes and all later output begin
			// from i = j = 0.
			i = j = 0;
			GetKeystreamBytes (ignoreBytes);
		}

		private byte[] GetKeystreamBytes (int num)
		{
			byte[] tmp = new byte[num];
			lock (State) {
				for (k = 0; k < num; k++) {
					// Example: right after setup, i goes from 0 to 1 and j becomes State[1]; those
					// two entries swap, and the output is the entry at (State[1] + State[j]) mod
					// 256.
					i = (byte)((i + 1) & 255);
					j = (byte)((j + State [i]) & 255);
					Swap (ref State [i], ref State [j]);
					tmp [k] = State [(State [i] + State [j]) & 255];
				}
			}
			return tmp;
		}
	}
}
