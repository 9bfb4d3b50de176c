/*
 * Encrypts a copy of an ASCII message in place with one key, then decrypts copies of the result
 * under a wrong key and then the right one, comparing each result to the original bytes.
 */
using System.Text;
using Melsatia;
using Xunit;

namespace CryptoService.Tests
{
    public class CryptoServiceTests
    {
        // What one side encrypts, the other side decrypts back with the same key and not with another.
        [Fact]
        public void EncryptsThenDecryptsWithMatchingKeyOnly()
        {
            byte[] plain = Encoding.ASCII.GetBytes("melsatia link message");
            // Encrypt and Decrypt change the array in place through ref, so the untouched plain
            // array stays as the reference to compare against.
            byte[] data = (byte[])plain.Clone();
            var crypto = Melsatia.CryptoService.Instance;
            crypto.EncryptionKey = Encoding.ASCII.GetBytes("key-one");
            crypto.Encrypt(ref data);
            Assert.NotEqual(plain, data);

            // The wrong key works on a copy, so the ciphertext in data is still intact for the
            // attempt with the right key.
            byte[] wrong = (byte[])data.Clone();
            crypto.DecryptionKey = Encoding.ASCII.GetBytes("key-two");
            crypto.Decrypt(ref wrong, wrong.Length);
            Assert.NotEqual(plain, wrong);

            // The decryption key is set to the bytes used for encryption.
            crypto.DecryptionKey = Encoding.ASCII.GetBytes("key-one");
            crypto.Decrypt(ref data, data.Length);
            Assert.Equal(plain, data);
        }
    }
}
