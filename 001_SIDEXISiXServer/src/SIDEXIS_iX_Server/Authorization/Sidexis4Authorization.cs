/*
 * Builds a token string by AES-decrypting a resource embedded in the executing assembly. The key
 * and IV come from two other embedded resources, all three are read through GetData, and the
 * decrypted bytes are returned as UTF-8 text.
 */
namespace SIDEXIS_iX_Server.Authorization
{
	using System;
	using System.IO;
	using System.Reflection;
	using System.Security.Cryptography;
	using System.Text;

	public class Sidexis4Authorization
	{
		public static string GetAuthToken()
		{
			var key = GetData(Assembly.GetExecutingAssembly(), "SIDEXIS_iX_Server.Authorization.k.dat");
			var iv = GetData(Assembly.GetExecutingAssembly(), "SIDEXIS_iX_Server.Authorization.v.dat");
			var buffer = GetData(Assembly.GetExecutingAssembly(), "SIDEXIS_iX_Server.Authorization.e.dat");

			using (var aes = Aes.Create())
			{
				if (aes != null)
				{
					var decryptor = aes.CreateDecryptor(key, iv);
					// One TransformFinalBlock call decrypts the whole buffer and strips padding,
					// using the Aes defaults of CBC mode and PKCS7 padding.
					var decryptedBytes = decryptor.TransformFinalBlock(buffer, 0, buffer.Length);
					return Encoding.UTF8.GetString(decryptedBytes);
				}

				// Aes.Create returning null leads to an empty string rather than an exception.
				return String.Empty;
			}
		}

		/// <summary>
		/// Copies a whole manifest resource into a new byte array. It returns null when the
		/// assembly or the named resource is absent, and callers receive that null unchanged.
		/// </summary>
		private static byte[] GetData(Assembly assembly, string resourceName)
		{
			if (assembly == null)
			{
				return null;
			}

			var stream = assembly.GetManifestResourceStream(resourceName);
			if (stream == null)
			{
				return null;
			}

			using (stream)
			{
				byte[] buffer = new byte[stream.Length];
				stream.Read(buffer, 0, buffer.Length);
				return buffer;
			}
		}
	}
}
