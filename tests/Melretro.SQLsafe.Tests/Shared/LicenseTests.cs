using System;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Licensing;
using Xunit;

namespace Melretro.SQLsafe.Tests.Shared
{
	/// <summary>Licence checks: a key the licence library cannot read is refused, and no trial key is made.</summary>
	public class LicenseTests
	{
		const string Key = "K7QX-2M4P-9R8T-ABCD-EFGH";

		[Fact]
		public void UnreadableKeysAreRefused()
		{
			bool isTrial, isPermanent, isExpired, isFree;
			int days;
			Assert.False(LicenseHelper.IsLicenseValid(@"DBHOST\SALES", Key, out isTrial, out isPermanent, out days, out isExpired, out isFree));
			Assert.False(isPermanent || isFree);
			Assert.False(LicenseHelper.IsLicenseValidAndNotExpired(@"DBHOST\SALES", Key));
			Assert.False(LicenseHelper.IsLicenseValidAndNotAlmostExpired(@"DBHOST\SALES", Key, 30));
			Assert.Throws<SQLsafeException>(() => LicenseHelper.IsLicenseTrial(Key));
			Assert.Throws<SQLsafeException>(() => SqlSafeLicenseToken.GetToken(Key, @"DBHOST\SALES"));
			Assert.Throws<SQLsafeException>(() => SqlSafeLicenseToken.GetToken("", @"DBHOST\SALES"));
			Assert.False(SqlSafeLicenseToken.Empty.IsSupportedByConsole);
			Assert.False(SqlSafeLicenseToken.Empty.IsValidAndNotAlmostExpired(0));

			// The agent's enterprise trial (set to expire on 31 Jan 2012) and the 14-day trial: the
			// licence library writes no key, so neither grants anything.
			Assert.Throws<NotSupportedException>(() => SqlSafeLicenseToken.CreateTrialLicense(@"DBHOST\SALES", SQLsafeProductType.EnterpriseAgent));
			Assert.Throws<NotSupportedException>(() => LicenseHelper.CreateTrialLicense(@"DBHOST\SALES"));
		}
	}
}
