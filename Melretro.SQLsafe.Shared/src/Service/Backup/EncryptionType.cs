// Where an enum names one value several ways, the other names stand where ToString (a binary search over the
// names sorted by value) finds the main name, which the programs write and show.
namespace Melretro.SQLsafe.Shared.Service.Backup
{
	/// <summary>
	/// Archive encryption. Written to archives as a byte and to the repository as an int.
	/// Types 1-5 and 8 encrypt in CBC mode, 6 and 7 in ECB mode. CAPI types use the Windows
	/// crypto provider, SAFE (native) types the product's own AES.
	/// </summary>
	public enum EncryptionType
	{
		NONE = None,
		None = 0,

		Rijndael = AES_128_CAPI,
		/// <summary>AES 128-bit (Rijndael); archives before version 4 used it for AES 256-bit.</summary>
		AES_128_CAPI = 1,
		AES128 = AES_128_CAPI,
		RC2 = RC2_40_CAPI,
		EncryptionRC2Key40 = RC2_40_CAPI,
		RC2_40_CAPI = 2,
		DES = DES_56_CAPI,
		DES_56_CAPI = 3,
		EncryptionDES = DES_56_CAPI,
		TripleDES_CAPI = 4,
		TripleDES = TripleDES_CAPI,
		TRIPLE_DES = TripleDES_CAPI,
		Aes128 = AES_128_CAPI_ATLAS,
		AES128_64 = AES_128_CAPI_ATLAS,
		/// <summary>FIPS-compliant AES 128-bit (from version Atlas).</summary>
		AES_128_CAPI_ATLAS = 5,
		AES128_256 = AES_128_CAPI_ATLAS,
		Aes128ECB = AES_128_SAFE,
		AES128_NATIVE = AES_128_SAFE,
		AES_128_SAFE = 6,
		EncryptionAES128 = AES_128_SAFE,
		Aes256ECB = AES_256_SAFE,
		AES256_NATIVE = AES_256_SAFE,
		EncryptionAES256 = AES_256_SAFE,
		AES_256_SAFE = 7,
		Aes256 = AES_256_CAPI,
		AES256 = AES_256_CAPI,
		EncryptionExternal = AES_256_CAPI,
		AES_256_CAPI = 8,

		// Ciphers only the native optimizer names; no archive type uses them.
		EncryptionRC2Key64 = 9,
		EncryptionRC2Key128 = 10,
		EncryptionRC4Key128 = 11,

		/// <summary>Not set; no encryption option is written to a script.</summary>
		Unknown = 255
	}
}
