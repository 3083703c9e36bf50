/*
 * Builds firmware files in memory and checks that MECompress.UnCompress gives back the original
 * bytes. The old format is gzip output, or the raw bytes, XORed with the repeating password. The
 * new format is either plain JSON, returned unchanged, or an HMAC-SHA256 tag followed by the IV
 * and AES-CFB8 cipher text of gzip output. A file whose last byte has one bit flipped must come
 * back empty.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Update_Sensor;
using Xunit;

namespace Update_Sensor.Tests
{
	/// <summary>
	/// Firmware files in both formats, made here, unpacked as the program unpacks them.
	/// </summary>
	public class MECompressTests
	{
		private static readonly byte[] s_Password = Enumerable.Range(1, 16).Select(i => (byte)(i * 7)).ToArray();
		private static readonly byte[] s_Key = Enumerable.Range(1, 32).Select(i => (byte)(i * 3)).ToArray();
		private static readonly byte[] s_HMACKey = Enumerable.Range(1, 32).Select(i => (byte)(i * 5)).ToArray();
		private static readonly byte[] s_IV = Enumerable.Range(1, 16).Select(i => (byte)(i * 11)).ToArray();
		private static readonly byte[] s_Firmware = Encoding.UTF8.GetBytes("CA_FileName=\"ILDS26_020-085-019.bin\"\nfirmware image");

		private static readonly MECompress s_Compress = new MECompress(s_Password, s_Key, s_HMACKey);

		private static byte[] GZip(byte[] data)
		{
			using (MemoryStream compressed = new MemoryStream())
			{
				using (GZipStream gzip = new GZipStream(compressed, CompressionMode.Compress))
				{
					gzip.Write(data, 0, data.Length);
				}
				return compressed.ToArray();
			}
		}

		private static byte[] XorWithPassword(byte[] data)
		{
			// The password repeats over the data: with 16 password bytes, the byte at index 16 is
			// XORed with s_Password[0] again.
			return data.Select((b, i) => (byte)(b ^ s_Password[i % s_Password.Length])).ToArray();
		}

		/// <summary>
		/// HMAC-SHA256 of IV + cipher text, then the IV, then AES-CFB8 of the data, built here from
		/// AES-ECB one byte at a time.
		/// </summary>
		private static byte[] SignAndEncrypt(byte[] data)
		{
			byte[] register = (byte[])s_IV.Clone();
			byte[] cipherText = new byte[data.Length];
			using (Aes aes = Aes.Create())
			{
				aes.Mode = CipherMode.ECB;
				aes.Padding = PaddingMode.None;
				ICryptoTransform encryptor = aes.CreateEncryptor(s_Key, null);
				for (int i = 0; i < data.Length; i++)
				{
					byte[] block = new byte[16];
					// The register is encrypted and only the first output byte is XORed with the
					// data byte. The register then drops its first byte and takes the new cipher
					// byte, so each cipher byte depends on all earlier ones.
					encryptor.TransformBlock(register, 0, 16, block, 0);
					cipherText[i] = (byte)(data[i] ^ block[0]);
					register = register.Skip(1).Concat(new[] { cipherText[i] }).ToArray();
				}
			}
			// Checks that the sample's cipher text is no multiple of the 16-byte block, so the
			// file also holds a partial last block.
			Assert.NotEqual(0, cipherText.Length % 16);
			byte[] signed = s_IV.Concat(cipherText).ToArray();
			return new HMACSHA256(s_HMACKey).ComputeHash(signed).Concat(signed).ToArray();
		}

		[Fact]
		public void OldFormatIsUnXoredAndUnzipped()
		{
			byte[] data = XorWithPassword(GZip(s_Firmware));
			Assert.Equal(s_Firmware, s_Compress.UnCompress(data, false));
		}

		[Fact]
		public void OldFormatThatIsNotZippedComesBackUnXored()
		{
			byte[] data = XorWithPassword(s_Firmware);
			Assert.Equal(s_Firmware, s_Compress.UnCompress(data, false));
		}

		[Fact]
		public void NewFormatPlainJsonIsReturnedAsItIs()
		{
			byte[] json = Encoding.UTF8.GetBytes("{\"CA_FileName\":\"ILDS26_020-085-019.bin\"}");
			Assert.Equal(json, s_Compress.UnCompress(json, true));
		}

		[Fact]
		public void NewFormatSignedAndEncryptedIsDecryptedAndUnzipped()
		{
			Assert.Equal(s_Firmware, s_Compress.UnCompress(SignAndEncrypt(GZip(s_Firmware)), true));
		}

		[Fact]
		public void NewFormatWithAChangedByteGivesNothing()
		{
			byte[] data = SignAndEncrypt(GZip(s_Firmware));
			// Flipping the lowest bit of the last cipher byte leaves the HMAC tag unmatched, which
			// must yield an empty result rather than altered data.
			data[data.Length - 1] ^= 1;
			Assert.Empty(s_Compress.UnCompress(data, true));
		}
	}
}
