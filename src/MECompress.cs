/*
 * Turns firmware file bytes into their unpacked contents, using keys supplied to the constructor.
 * Old-format files are XORed with a repeating password and then GZip-decompressed. New-format
 * files whose first byte is '{' and last byte is '}' are treated as plain text and returned with
 * the same bytes. Any other new-format file is laid out as a 32-byte HMAC-SHA256, a 16-byte IV and
 * the ciphertext. The hash is checked, the ciphertext is decrypted with AES in CFB mode, and the
 * result is GZip-decompressed. Most failures produce an empty array instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;

namespace Update_Sensor
{
    class MECompress
    {
        // Password to decrypt the firmware files
        private byte[] m_Password;

        // AES key to decrypt firmware files in the new format
        private byte[] m_Key;

        // Used for integrity check
        private byte[] m_HMACKey;
        /// <summary>
        /// Stores the three arrays as given; UnCompress and its helpers read them later.
        /// </summary>
        public MECompress(byte[] password, byte[] key, byte[] hmacKey)
        {
            // Init the compress function to the given password
            m_Password = password;
            m_Key = key;
            m_HMACKey = hmacKey;
        }
        /// <summary>
        /// Reads the stream in 1000-byte chunks and grows the result with Array.Resize until Read
        /// returns 0. For example, 2500 bytes arrive as reads of 1000, 1000, 500 and 0, giving
        /// lengths 1000, 2000 and 2500. Any read failure discards the partial data and returns an
        /// empty array.
        /// </summary>
        static byte[] ReadAllBytesFromStream(Stream input)
        {
            int bytesRead;
            byte[] fileBytes = new byte[] { };
            byte[] tempBytes = new byte[1000];

            do
            {
                try
                {
                    bytesRead = input.Read(tempBytes, 0, tempBytes.Length);
                }
                catch (InvalidDataException e)
                {
                    Console.WriteLine("Reading data causes InvalidDataException: " + e.ToString());
                    return new byte[] { };
                }
                catch (SystemException e)
                {
                    Console.WriteLine("Reading data causes SystemException: " + e.ToString());
                    return new byte[] { };
                }

                var len = fileBytes.Length;
                Array.Resize(ref fileBytes, len + bytesRead);
                Array.Copy(tempBytes, 0, fileBytes, len, bytesRead);
            } while (bytesRead > 0);

            return fileBytes;
        }
        /// <summary>
        /// Throws ArgumentNullException for an empty or null cipherText even in plain-text mode.
        /// Key and IV are only checked when decryption is actually needed.
        /// </summary>
        static byte[] DecryptFromBytes(bool isPlainText, byte[] cipherText, byte[] Key, byte[] IV)
        {
            if (cipherText == null || cipherText.Length <= 0)
                throw new ArgumentNullException("cipherText");
            if (isPlainText)
                return cipherText;
            if (Key == null || Key.Length <= 0)
                throw new ArgumentNullException("Key");
            if (IV == null || IV.Length <= 0)
                throw new ArgumentNullException("IV");
            byte[] plainBuff;

            // Create a new Aes object with the specified key and IV.
            using (SymmetricAlgorithm Aes = Rijndael.Create())
            {
                Aes.Key = Key;
                Aes.IV = IV;

                // CFB with 8-bit feedback and no padding maps each ciphertext byte to one
                // plaintext byte, so the output length equals the input length.
                Aes.Mode = CipherMode.CFB;
                Aes.Padding = PaddingMode.None;
                Aes.FeedbackSize = 8;

                // Create a decrytor to perform the stream transform.
                ICryptoTransform decryptor = null;
                try
                {
                    // Invalid key or IV sizes surface here and yield an empty array.
                    decryptor = Aes.CreateDecryptor();
                }
                catch(Exception ex)
                {
                    Console.WriteLine("Exception in CreateDecyptor: {0}", ex.Message);
                    return new byte[] { };
                }
                

                // Create the streams used for decryption.
                using (MemoryStream msDecrypt = new MemoryStream(cipherText))
                {
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {

                        using (MemoryStream csPlainText = new MemoryStream())
                        {
                            try
                            {
                                csDecrypt.CopyTo(csPlainText);
                            }
                            catch (Exception ex)
                            {
                                //https://msdn.microsoft.com/en-us/library/system.io.stream.copyto(v=vs.110).aspx
                                Console.WriteLine("Exception in CopyTo: {0}",ex.Message);
                                return new byte[] { };
                            }
                            
                            // Read the decrypted bytes from the stream.
                            plainBuff = csPlainText.ToArray();

                        }
                    }
                }

            }

            return plainBuff;
        }

        /// <summary>
        /// In plain-text mode the bytes are only copied through the stream. If GZip produces
        /// nothing, the input is returned unchanged, so the caller gets the decrypted bytes rather
        /// than an empty array.
        /// </summary>
        static byte[] UncompressFromBytes(bool isPlainText, byte[] compressedData)
        {
            MemoryStream mem = new MemoryStream(compressedData);

            if (isPlainText)
            {
                return ReadAllBytesFromStream(mem);
            }

            byte[] decompressedValue;
            using (GZipStream decompressionStream = new GZipStream(mem, CompressionMode.Decompress))
            {
                decompressedValue = ReadAllBytesFromStream(decompressionStream);
            }

            if (decompressedValue.Length == 0)
            { // Unexpectedly GZip could not decompress the data, return the original compressed data
                return compressedData;
            }

            return decompressedValue;
        }
        /// <summary>
        /// XORs the array in place, so the caller's buffer holds the unmasked bytes afterwards.
        /// With a 3-byte password, byte 4 is XORed with password byte 1. An empty password skips
        /// the XOR.
        /// </summary>
        byte[] UncompressOldFirmwareFileFormat(ref byte[] data)
        {
            if (m_Password.Length != 0)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    data[i] = (byte)(data[i] ^ m_Password[i % m_Password.Length]);
                }
            }

            return UncompressFromBytes(false, data);
        }

        /// <summary>
        /// SequenceEqual also compares lengths, so a stored hash of the wrong size never matches.
        /// </summary>
        static bool VerifyFile(byte[] data, byte[] storedHash, byte[] key)
        {
            using (HMACSHA256 hmacSha = new HMACSHA256(key))
            {
                byte[] calculatedHash = hmacSha.ComputeHash(data);
                return calculatedHash.SequenceEqual(storedHash);
            }
        }

        /// <summary>
        /// isNewFirmwareFileFormat selects the path; an empty input returns an empty array before
        /// the format is examined.
        /// </summary>
        public byte[] UnCompress(byte[] data, bool isNewFirmwareFileFormat)
        {
            if (!isNewFirmwareFileFormat)
            {
                return UncompressOldFirmwareFileFormat(ref data);
            }

            byte[] encryptedData = null;
            bool isPlainText = false;
            byte[] storedHash = null;
            byte[] iv = null;
            int len = data.Length;

            if(len == 0)
            {
                return new byte[0];
            }

            using (var memStream = new MemoryStream(data))
            {

                // Compares the raw first and last bytes against the brace characters.
                isPlainText = (data[0] == '{') && (data[len - 1] == '}');

                if (isPlainText)
                {

                    encryptedData = new byte[len];
                    memStream.Read(encryptedData, 0, len);
                }
                else 
                {
                    // Too short to hold the stored hash: the file cannot be verified
                    if (len < 32)
                    {
                        return new byte[0];
                    }

                    // Read the stored hash
                    storedHash = new byte[32];
                    memStream.Read(storedHash, 0, 32);
                    // For a 100-byte file, 32 bytes are hash and 68 remain; the HMAC covers all
                    // 68, including the IV.
                    len -= 32;

                    // Copy the encrypted input buffer
                    encryptedData = new byte[len];
                    memStream.Read(encryptedData, 0, len);

                    if (!VerifyFile(encryptedData, storedHash, m_HMACKey))
                    {
                        return new byte[0];
                    }

                    // Extract the IV
                    iv = encryptedData.Take(16).ToArray();
                    encryptedData = encryptedData.Skip(16).ToArray();
                }
            }

            // Plain-text data passes through both helpers with its bytes unchanged.
            byte[] decrypted = DecryptFromBytes(isPlainText, encryptedData, m_Key, iv);
            return UncompressFromBytes(isPlainText, decrypted);
        }
    }
}
