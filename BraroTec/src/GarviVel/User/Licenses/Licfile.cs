/*
 * Stores a PersonalData record in an encrypted file and reads it back. Save serialises the record,
 * passes the JSON to LicManager.GetStringData with "packlic", Blowfish-encrypts the returned
 * string with _licKey and writes it. Read reverses this: the outer layer decrypts to three
 * strings, and the RSA private key among them recovers the key for the inner Blowfish layer that
 * holds the record. Reset deletes the file, after which Read returns null.
 */
namespace GarviVel.User.Licenses
{
	using Newtonsoft.Json;
	using LanraVia;
	using LanraVia.Crypt.Blowfish;
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Security.Cryptography;
	using System.Threading.Tasks;

	public class Licfile
	{
		string _licFile;
		/// <summary>
		/// Key for the outer Blowfish layer; Read and Save must use the same value or Read cannot
		/// parse the file.
		/// </summary>
		string _licKey = "LICENSE_KEY_PLACEHOLDER";

		public Licfile(string licfilepath)
		{
			// The file name is fixed, so the argument only chooses the folder.
			_licFile = Path.Combine(licfilepath, "qvxshop1.ini");
		}

		public void Reset()
		{
			try
			{
				File.Delete(_licFile);
			}
			catch (Exception) { throw; }
		}

		public PersonalData Read()
		{
			try
			{
                if (!File.Exists (_licFile))
                    return null;
				byte[] file = File.ReadAllBytes(_licFile);
				// The decrypted text must be a JSON array of at least three strings: Base64
				// payload, Base64 RSA-encrypted key and an XML RSA private key. Fewer entries
				// throw at the indexing below.
				List<string> parts = JsonConvert.DeserializeObject<List<String>>(BlowfishECB.DecryptQuickToString(_licKey, file));
				string aes = parts[0];
				string key = parts[1];
				string privkey = parts[2];

				RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
				rsa.FromXmlString(privkey);
				byte[] moder1 = Convert.FromBase64String(key);
				// The true argument selects OAEP padding, which must match the padding used to
				// encrypt the key.
				string aeskey = rsa.Decrypt(moder1, true).ToStringByteArray();
				byte[] d64 = Convert.FromBase64String(aes);
				return HelperX.DeserialiseJsonString<PersonalData>(BlowfishECB.DecryptQuickToString(aeskey, d64));
			}
			catch (Exception) { throw; }
		}

		public async Task<bool> Save(PersonalData personaldata)
		{
			try
			{
				personaldata.PrepareForSave();
				string json = HelperX.SerialiseJsonStringFull(personaldata);
				string archive = await LicManager.GetStringData("packlic", json);
				// A null or empty reply is treated as failure: the existing file is left untouched
				// and false is returned.
				if (!string.IsNullOrEmpty(archive))
				{
					byte[] file = BlowfishECB.EncryptQuick(_licKey, archive);
					File.WriteAllBytes(_licFile, file);
					// Reads the new file back, so a file that cannot be decrypted or parsed throws
					// out of Save instead of returning true.
					Read();
					return true;
				}
			}
			catch (Exception) { throw; }
			return false;
		}

	}


}
