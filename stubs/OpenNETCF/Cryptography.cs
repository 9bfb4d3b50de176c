// Stand-in for OpenNETCF.Security.Cryptography's MD5 (Smart Device Framework), mapped onto
// System.Security.Cryptography of the full framework.
namespace OpenNETCF.Security.Cryptography
{
	public abstract class MD5 : System.Security.Cryptography.HashAlgorithm
	{
	}

	public class MD5CryptoServiceProvider : MD5
	{
		private readonly System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();

		public MD5CryptoServiceProvider()
		{
			HashSizeValue = 128;
		}

		public override void Initialize()
		{
			md5.Initialize();
		}

		protected override void HashCore(byte[] array, int ibStart, int cbSize)
		{
			md5.TransformBlock(array, ibStart, cbSize, null, 0);
		}

		protected override byte[] HashFinal()
		{
			md5.TransformFinalBlock(new byte[0], 0, 0);
			byte[] hash = md5.Hash;
			md5.Initialize();
			return hash;
		}
	}
}
