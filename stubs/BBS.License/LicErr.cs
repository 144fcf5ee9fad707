// Stand-in for the vendor licence key library BBS.License (not on NuGet), written from the calls in Shared's Licensing.
namespace BBS.License
{
	/// <summary>Result of <see cref="BBSLic.LoadKeyString"/>.</summary>
	public enum LicErr
	{
		/// <summary>The key was read and is valid.</summary>
		OK = 0,
		/// <summary>The key could not be read.</summary>
		invalidKey,
		/// <summary>The key is past its expiration date.</summary>
		expired,
		/// <summary>The key was issued for an older product version.</summary>
		verExpired,
	}
}
