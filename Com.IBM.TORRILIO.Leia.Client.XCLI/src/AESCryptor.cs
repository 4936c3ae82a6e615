using System;
using System.Security.Cryptography;
using System.IO;
using System.Text;

namespace Com.IBM.TORRILIO.Leia.Client.XCLI
{
	public class AESCryptor
	{
		/// <summary>
		/// Both methods share these; data decrypts only with the same key and IV bytes, so changing
		/// either makes stored ciphertext unreadable.
		/// </summary>
		public static byte[] encryptionKey = System.Text.Encoding.ASCII.GetBytes(@"KEY_PLACEHOLDER!");
		public static byte[] encryptionIV = System.Text.Encoding.ASCII.GetBytes(@"IV_PLACEHOLDER00");


		/// <summary>
		/// Null or empty input throws ArgumentNullException. RijndaelManaged's default padding
		/// applies, so the result is never empty.
		/// </summary>
		public static byte[] EncryptString(string plainText)
		{
			// Check arguments. 
			if (plainText == null || plainText.Length <= 0)
				throw new ArgumentNullException("plainText");

			MemoryStream msEncrypt = null;
			CryptoStream csEncrypt = null;
			StreamWriter swEncrypt = null;

			RijndaelManaged rmAlgo = null;
			try
			{
				// Create a RijndaelManaged object 
				// with the specified key and IV. 
				rmAlgo = new RijndaelManaged();
				rmAlgo.Key = encryptionKey;
				rmAlgo.IV = encryptionIV;
				// Create an encryptor to perform the stream transform.
				ICryptoTransform encryptor = rmAlgo.CreateEncryptor(rmAlgo.Key, rmAlgo.IV);

			
				// Create the streams used for encryption. 
				msEncrypt = new MemoryStream();
				csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write);
				swEncrypt = new StreamWriter(csEncrypt);
				{
					//Write all data to the stream.
					swEncrypt.Write(plainText);
				}
			}
			finally
			{
				// Clean things up.

				// Close the streams.
				if (swEncrypt != null)
					swEncrypt.Close();
				// The writer must close first: that flushes its buffer into the CryptoStream,
				// which then writes the final padded block; reversing the order loses it.
				if (csEncrypt != null)
					csEncrypt.Close();
				if (msEncrypt != null)
					msEncrypt.Close();

				// Clear the RijndaelManaged object.
				if (rmAlgo != null)
					rmAlgo.Clear();
			}

			//Convert memory stream to a byte array
			return msEncrypt.ToArray();

		}

		/// <summary>
		/// Needs the key, IV and text encoding that EncryptString used; a wrong key or truncated
		/// input surfaces as a CryptographicException.
		/// </summary>
		public static string DecryptString(byte[] cipherText)
		{
			// Check arguments. 
			if (cipherText == null || cipherText.Length <= 0)
				throw new ArgumentNullException("cipherText");

			// Declare the streams used 
			// to decrypt to an in memory 
			// array of bytes. 
			MemoryStream msDecrypt = null;
			CryptoStream csDecrypt = null;
			StreamReader srDecrypt = null;

			// Declare the RijndaelManaged object 
			// used to decrypt the data. 
			RijndaelManaged rmAlgo = null;

			// Declare the string used to hold 
			// the decrypted text. 
			string plaintext = null;

			try
			{
				// Create a RijndaelManaged object 
				// with the specified key and IV. 
				rmAlgo = new RijndaelManaged();
				rmAlgo.Key = encryptionKey;
				rmAlgo.IV = encryptionIV;
				// Create a decrytor to perform the stream transform.
				ICryptoTransform decryptor  = rmAlgo.CreateDecryptor(rmAlgo.Key, rmAlgo.IV);

				// Create the streams used for decryption. 
				msDecrypt = new MemoryStream(cipherText);
				csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read);
				srDecrypt = new StreamReader(csDecrypt);
				{
					// Read the decrypted bytes from the decrypting stream
					// and place them in a string.
					plaintext = srDecrypt.ReadToEnd();
				}
			}
			finally
			{
				// Clean things up.

				// Close the streams.
				if (srDecrypt != null)
					srDecrypt.Close();
				if (csDecrypt != null)
					csDecrypt.Close();
				if (msDecrypt != null)
					msDecrypt.Close();

				// Clear the RijndaelManaged object.
				if (rmAlgo != null)
					rmAlgo.Clear();
			}

			// Never null here: any failure above throws before this line.
			return plaintext;
		}
	}
}
