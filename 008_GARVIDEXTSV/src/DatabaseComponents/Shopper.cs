/*
 * Holds a shopper's account fields and turns a plain secret into a salted, keyed hash for storing
 * and checking. The salt is picked from SaltTbl by the first UTF-8 byte of the normalized
 * ShopperName, so the name must be set before ChangeSecret or Authorize is called. ChangeSecret
 * stores the hash in HashedSecret, and Authorize recomputes it the same way and compares.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace GARVIDEX.TSV.DatabaseComponents {
	public class Shopper {
		/// <summary>
		/// Salt candidates indexed by ComputeSaltedHash; with 100 entries the index is the name's
		/// first byte modulo 100.
		/// </summary>
		private readonly static string[] SaltTbl = {
			"<SALT_00>","<SALT_01>","<SALT_02>","<SALT_03>","<SALT_04>","<SALT_05>","<SALT_06>","<SALT_07>","<SALT_08>","<SALT_09>","<SALT_10>","<SALT_11>",
			"<SALT_12>","<SALT_13>","<SALT_14>","<SALT_15>","<SALT_16>","<SALT_17>","<SALT_18>","<SALT_19>","<SALT_20>","<SALT_21>","<SALT_22>",
			"<SALT_23>","<SALT_24>","<SALT_25>","<SALT_26>","<SALT_27>","<SALT_28>","<SALT_29>","<SALT_30>","<SALT_31>","<SALT_32>","<SALT_33>","<SALT_34>",
			"<SALT_35>","<SALT_36>","<SALT_37>","<SALT_38>","<SALT_39>","<SALT_40>","<SALT_41>","<SALT_42>","<SALT_43>","<SALT_44>","<SALT_45>","<SALT_46>",
			"<SALT_47>","<SALT_48>","<SALT_49>","<SALT_50>","<SALT_51>","<SALT_52>","<SALT_53>","<SALT_54>","<SALT_55>","<SALT_56>","<SALT_57>","<SALT_58>",
			"<SALT_59>","<SALT_60>","<SALT_61>","<SALT_62>","<SALT_63>","<SALT_64>","<SALT_65>","<SALT_66>","<SALT_67>","<SALT_68>","<SALT_69>","<SALT_70>",
			"<SALT_71>","<SALT_72>","<SALT_73>","<SALT_74>","<SALT_75>","<SALT_76>","<SALT_77>","<SALT_78>","<SALT_79>","<SALT_80>","<SALT_81>","<SALT_82>",
			"<SALT_83>","<SALT_84>","<SALT_85>","<SALT_86>","<SALT_87>","<SALT_88>","<SALT_89>","<SALT_90>","<SALT_91>","<SALT_92>","<SALT_93>",
			"<SALT_94>","<SALT_95>","<SALT_96>","<SALT_97>","<SALT_98>","<SALT_99>"
		};

		private string _shopperName = null;

		public int ShopperId { get; private set; }

		public string ShopperName {
			get {
				return _shopperName;
			}

			// Trimming and lowercasing make " Alice " and "alice" store the same name; a null
			// value throws at Trim.
			set {
				//needs to be independent of locale
				_shopperName = value.Trim().ToLowerInvariant();
			}
		}

		public string HashedSecret { get; set; }

		public string EmailAddress { get; set; }

		public string LastName { get; set; }

		public string FirstName { get; set; }

		public string MiddleName { get; set; }
		
		public Shopper(int shopperId) {
			ShopperId = shopperId;
		}

		/// <summary>
		/// The name is assigned through the setter, so it is normalized again, which leaves an
		/// already normalized name unchanged.
		/// </summary>
		public Shopper(Shopper shopper) {
			ShopperId = shopper.ShopperId;
			EmailAddress = shopper.EmailAddress;
			LastName = shopper.LastName;
			MiddleName = shopper.MiddleName;
			FirstName = shopper.FirstName;
			ShopperName = shopper.ShopperName;
			HashedSecret = shopper.HashedSecret;
		}


		/// <summary>
		/// The HMAC input is the ASCII salt bytes followed by the UTF-8 input bytes. The 20-byte
		/// digest is rendered by BitConverter.ToString as uppercase hex pairs joined by hyphens,
		/// such as "0A-1B-...", which is 59 characters.
		/// </summary>
		private static string ComputeHash(string input, string saltString) {
			var inBytes = Encoding.UTF8.GetBytes(input);
			var saltBytes = Encoding.ASCII.GetBytes(saltString);

			var sha1Hmac = new HMACSHA1(Encoding.UTF8.GetBytes("<HMAC_KEY>"));

			var input2 = new byte[saltBytes.Length + inBytes.Length];
			saltBytes.CopyTo(input2, 0);
			inBytes.CopyTo(input2, saltBytes.Length);
			var hashValue = sha1Hmac.ComputeHash(input2);
			return BitConverter.ToString(hashValue);
		}

		private string ComputeSaltedHash(string secret) {
			var nameBytes = Encoding.UTF8.GetBytes(ShopperName);
			// For the name "bob", the first byte is 0x62 = 98, and 98 % 100 = 98, so SaltTbl[98]
			// is used. An empty name has no first byte and throws.
			return ComputeHash(secret, SaltTbl[nameBytes[0]%SaltTbl.Length]);
		}

		//need to hash it before we store it
		public void ChangeSecret(string secret) {
			HashedSecret = ComputeSaltedHash(secret);
		}

		//verify password before usage
		public bool Authorize(string secret) {
			// The stored value is trimmed before an ordinal, case-sensitive comparison. A null
			// HashedSecret throws here.
			return HashedSecret.Trim().Equals(ComputeSaltedHash(secret));
		}
	}
}
