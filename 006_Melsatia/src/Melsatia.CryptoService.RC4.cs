/*
 * Implements an RC4 stream cipher usable as both encryption and decryption provider. Initialize
 * stores the key and runs the key schedule in SetupInternalState to permute the 256-byte State.
 * SetupKeystream then resets the indices and discards the first 1024 keystream bytes. State and
 * the indices i and j persist between GetKeystreamBytes calls, so each call continues the same
 * stream, and Close clears them.
 */
using System;

namespace Melsatia
{
	public partial class RC4: IEncryptionProvider, IDecryptionProvider
	{
		#region Properties
		
		private byte[] key;
		private byte[] State; // Dictionary initlialised to 256 bytes
		private byte i;
		private byte j;
		private byte keylength;
		
		private int k;
		private byte placeholder;
		#endregion
		#region Protected/interface functions
		///<summary>
		/// Generates the key stuff
		///</summary>
		///<param name="options">A key passed in as a byte[]</param>
		public void Initialize (byte[] key, object options)
		{
			this.State = new byte[256];
			lock (State) {
				this.key = key;
				// Convert.ToByte throws OverflowException for keys longer than 255 bytes, and an
				// empty key makes the schedule's i % keylength divide by zero.
				this.keylength = Convert.ToByte(this.key.Length);
				SetupInternalState ();
				SetupKeystream (1024);
			}
			initialized = true;
		}

		public void Close ()
		{
			State = null;
			i = j = (byte)0;
			k = 0;
			initialized = false;
		}
		
		public byte[] GenerateKey (object options)
		{
			throw new Exception("The method or operation is not implemented.");
		}
		
		public byte[] Hash (byte[] data)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public bool VerifyHash (byte[] data, byte[] hash)
		{
			throw new Exception("The method or operation is not implemented.");
		}
        #endregion

        #region Private functions
		private bool initialized = false;

		private void SetupInternalState ()
		{
			// Because i is a byte, i <= 255 is always true; the break at 255 stops the loop before
			// i wraps back to 0.
			for (i = 0; i <= 255; i++) {
				State [i] = i;
				if (255 == i) {
					break;
				}
			}
			j = 0;
			for (i = 0; i <= 255; i++) {
				// With key {1, 2}, at i = 0, j = (0 + 0 + 1) & 255 = 1, so State[0] and State[1]
				// are swapped.
				this.j = (byte)(((this.j + this.State [i]) + this.key [(int)(i % this.keylength)]) & 255);
				this.Swap (ref this.State [i], ref this.State [this.j]);
				if (255 == i){ break;}
			}

		}

		private void Swap (ref byte p,ref byte p_2)
		{
			this.placeholder = p;
			p = p_2;
			p_2 = this.placeholder;
		}

		private void SetupKeystream (int ignoreBytes)
		{
			this.i = 0;
			this.j = 0;
            this.GetKeystreamBytes(ignoreBytes);
		}

		private byte[] GetKeystreamBytes (int num) {
            byte[] keystream = new byte[num];
			lock (this.State) {
				this.k = 0;
				while (this.k < num) {
					i = (byte)((this.i + 1) & 255);
					j = (byte)((this.j + this.State[i]) & 255);
					Swap (ref State[i], ref State[j]);
					keystream [this.k] = State [(this.State [i] + this.State [j]) & 255];
					this.k++;
				}
			}
			return keystream;

        }
        #endregion
	}
}
