using System.Text;
using Melretro.SQLsafe.Shared.Encryption;
using Melretro.SQLsafe.Shared.Service.Management;
using Xunit;

namespace Melretro.SQLsafe.Tests.Shared
{
	/// <summary>Stored passwords encrypted and decrypted with EncryptionHelper.</summary>
	public class EncryptionTests
	{
		[Fact]
		public void StoredPasswordsDecryptToWhatWasEncrypted()
		{
			string first = EncryptionHelper.QuickEncrypt("pa$$wörd", false);
			string second = EncryptionHelper.QuickEncrypt("pa$$wörd", true);
			Assert.NotEqual(first, second);
			Assert.DoesNotContain("pa$$", first);
			Assert.Equal("pa$$wörd", EncryptionHelper.QuickDecrypt(first));
			Assert.Equal("pa$$wörd", EncryptionHelper.QuickDecrypt(second));

			// As the management service keeps its repository login: encrypted in the config, clear to its users.
			var config = new ManagementServiceConfig { SqlPassword = "s3cret" };
			Assert.Equal("s3cret", config.SqlPassword);

			byte[] block = Encoding.ASCII.GetBytes("login data block");
			byte[] sealedBlock = EncryptionHelper.Crypt(block, "a key", true);
			Assert.NotEqual(block, sealedBlock);
			Assert.Equal(block, EncryptionHelper.Crypt(sealedBlock, "a key", false));
		}

		[Fact]
		public void ValuesNotInTheFormatPassThrough()
		{
			Assert.Null(EncryptionHelper.QuickEncrypt(null));
			Assert.Equal("", EncryptionHelper.QuickDecrypt(""));
			Assert.Equal("typed in clear", EncryptionHelper.QuickDecrypt("typed in clear"));
			Assert.Equal("AAAA", EncryptionHelper.QuickDecrypt("AAAA"));
			// A value encrypted for another purpose does not decrypt as a stored password.
			string backupPassword = EncryptionHelper.EncryptBackupPassword("secret", false);
			Assert.NotEqual("secret", EncryptionHelper.QuickDecrypt(backupPassword));
		}
	}
}
