namespace Melretro.SQLsafe.Shared.Service.Management.Licensing
{
	/// <summary>
	/// Remoted licence store of the management service, published under
	/// <see cref="SharedConstants.LicenseManagerWellKnownName"/>.
	/// </summary>
	public interface ILicenseManager
	{
		/// <summary>Returns the licence key stored for an instance.</summary>
		string GetLicense(string instanceName);

		/// <summary>Stores a licence key for an instance.</summary>
		void PutLicense(string instanceName, string licenseKey);

		/// <summary>Removes the licence key of an instance.</summary>
		void RemoveLicense(string instanceName);
	}
}
