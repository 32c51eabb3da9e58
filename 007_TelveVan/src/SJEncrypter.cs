using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;

namespace TelveVan
{
	/// <summary>
	///   SJEncrypter saves one serializable object to a file, AES-encrypted with the given key and
	///   initialization vector, behind a file version number, and loads it back.
	/// </summary>
	internal sealed class SJEncrypter
	{
		private string fileName;
		private uint version;
		private byte[] key;
		private byte[] iv;
		private bool backup;

		/// <param name="backup">Before a save, copy the file being replaced to fileName + ".bak".</param>
		public SJEncrypter(string fileName, uint version, byte[] key, byte[] iv, bool backup)
		{
			this.fileName = fileName;
			this.version = version;
			this.key = key;
			this.iv = iv;
			this.backup = backup;
		}

		/// <summary>
		///   Loads the object into obj; a missing or unreadable file gives null.
		/// </summary>
		/// <returns>"" on success, otherwise the error.</returns>
		public string Load(ref object obj)
		{
			obj = null;
			if (!File.Exists(fileName))
				return "";
			try
			{
				using (FileStream fs = File.OpenRead(fileName))
				{
					uint fileVersion = new BinaryReader(fs).ReadUInt32();
					if (fileVersion != version)
						return fileName + " has version " + fileVersion + ", expected " + version;
					using (Aes aes = Aes.Create())
					using (CryptoStream cs = new CryptoStream(fs, aes.CreateDecryptor(key, iv), CryptoStreamMode.Read))
						obj = new BinaryFormatter().Deserialize(cs);
				}
			}
			catch (Exception e)
			{
				return fileName + ": " + e.Message;
			}
			return "";
		}

		/// <returns>"" on success, otherwise the error.</returns>
		public string Save(object obj)
		{
			if (backup && File.Exists(fileName))
				File.Copy(fileName, fileName + ".bak", true);
			using (FileStream fs = File.Create(fileName))
			{
				new BinaryWriter(fs).Write(version);
				using (Aes aes = Aes.Create())
				using (CryptoStream cs = new CryptoStream(fs, aes.CreateEncryptor(key, iv), CryptoStreamMode.Write))
					new BinaryFormatter().Serialize(cs, obj);
			}
			return "";
		}
	}
}
