using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace FenveRen.Utilities
{
	public class StringHandling
	{
		private static readonly byte[] Salt = Encoding.UTF8.GetBytes("FenveRenTechnology");

		/// <summary>
		/// Encrypts a text such as a stored password with a key such as the program's name; the
		/// result is base64 text that Decrypt with the same key turns back.
		/// </summary>
		public static string Encrypt(string Text, string Key)
		{
			using (Aes aes = CreateAes(Key))
			{
				byte[] data = Encoding.UTF8.GetBytes(Text);
				return Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(data, 0, data.Length));
			}
		}

		public static string Decrypt(string Text, string Key)
		{
			using (Aes aes = CreateAes(Key))
			{
				byte[] data = Convert.FromBase64String(Text);
				return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(data, 0, data.Length));
			}
		}

		private static Aes CreateAes(string Key)
		{
			Rfc2898DeriveBytes derived = new Rfc2898DeriveBytes(Key, Salt, 1000);
			Aes aes = Aes.Create();
			aes.Key = derived.GetBytes(32);
			aes.IV = derived.GetBytes(16);
			return aes;
		}

		public static string base64Decode(string Data)
		{
			return Encoding.UTF8.GetString(Convert.FromBase64String(Data));
		}
	}
}
