using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace CompressionInfo
{
	/// <summary>
	/// An image as it will be stored: its bytes and their content type.
	/// </summary>
	public class ImageCompressionResult
	{
		public byte[] ImageData;
		public string MimeType;

		public ImageCompressionResult(byte[] imageData, string mimeType)
		{
			ImageData = imageData;
			MimeType = mimeType;
		}
	}

	/// <summary>
	/// Stores photographs smaller: a JPEG or bitmap is written again as a JPEG of medium quality and
	/// kept in that form when it comes out smaller. Other images (GIF, PNG: animation, transparency)
	/// and images that do not decode are kept as they came.
	/// </summary>
	public class ImageCompression
	{
		private const long QUALITY = 60L;

		public ImageCompressionResult Compress(byte[] data, string contentType)
		{
			string type = contentType == null ? string.Empty : contentType.ToLower();
			if (data == null || (type.IndexOf("jpeg") == -1 && type.IndexOf("jpg") == -1 && type.IndexOf("bmp") == -1))
				return new ImageCompressionResult(data, contentType);

			try
			{
				using (MemoryStream input = new MemoryStream(data))
				using (Image image = Image.FromStream(input))
				using (MemoryStream output = new MemoryStream())
				{
					EncoderParameters quality = new EncoderParameters(1);
					quality.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, QUALITY);
					image.Save(output, JpegCodec(), quality);
					if (output.Length < data.Length)
						return new ImageCompressionResult(output.ToArray(), "image/jpeg");
				}
			}
			catch (Exception)
			{
				// not an image the codecs read: stored as it came
			}
			return new ImageCompressionResult(data, contentType);
		}

		private static ImageCodecInfo JpegCodec()
		{
			foreach (ImageCodecInfo codec in ImageCodecInfo.GetImageEncoders())
			{
				if (codec.MimeType == "image/jpeg")
					return codec;
			}
			throw new InvalidOperationException("no JPEG encoder");
		}
	}
}
