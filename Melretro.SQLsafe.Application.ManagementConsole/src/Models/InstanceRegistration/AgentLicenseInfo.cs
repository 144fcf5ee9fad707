namespace Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration
{
	using System;

	/// <summary>
	/// Deprecated, use <see cref="SQLsafeLicenseToken"/>.
	/// </summary>
    [Obsolete("Use SQLsafeLicenseToken instead.", true)]
	public sealed class AgentLicenseInfo
	{
		private readonly AgentLicenseState licenseState;
		private readonly DateTime expirationDate;

		/// <summary>
		/// Unknown with DateTime.MinValue never expires, because Unknown cannot expire, and its
		/// Description is "N/A".
		/// </summary>
		public static readonly AgentLicenseInfo Empty = new AgentLicenseInfo(AgentLicenseState.Unknown, DateTime.MinValue);

		internal AgentLicenseInfo(AgentLicenseState licenseState, DateTime expirationDate)
		{
			this.licenseState = licenseState;
			this.expirationDate = expirationDate;
		}

		/// <summary>
		/// Returns the agent's license state.
		/// </summary>
		public AgentLicenseState LicenseState
		{
			get { return licenseState; }
		}

		/// <summary>
		/// Returns the license expiration date.
		/// </summary>
		public DateTime ExpirationDate
		{
			get { return expirationDate; }
		}

		/// <summary>
		/// Returns true if the license expired according to its expiration date.
		/// </summary>
		public bool Expired {
			get
			{
				// return expiration date valid and before today
				return expirationDate < DateTime.Today && CanExpire;
			}
		}

		/// <summary>
		/// Returns true if the license can be expired.
		/// </summary>
		public bool CanExpire {
			get
			{
				return this.LicenseState == AgentLicenseState.Trial ||
					this.LicenseState == AgentLicenseState.ProductionLimited;
			}
		}

		/// <summary>
		/// Returns true if the license can connect to the server and has valid license
		/// that allows it to be connect to the service.
		/// </summary>
		public bool SupportsConsole {
			get
			{
				// Expired licenses are rejected, and so are Invalid, None and Free. Unknown still
				// passes this check.
				return !this.Expired &&
					(this.LicenseState != AgentLicenseState.Invalid &&
                    this.LicenseState != AgentLicenseState.None &&
                    this.LicenseState != AgentLicenseState.Free);
			}
		}

		/// <summary>
		/// Provides a human readable description of license status including its state
		/// and expiration date if available.
		/// </summary>
		public string Description {
			get
			{
				string expiredOrExpires = Expired ? "expired" : "expires";
				switch(licenseState)
				{
                    case AgentLicenseState.Unknown:
                        return "N/A";
                    case AgentLicenseState.None:
						return "No License found";
					case AgentLicenseState.Invalid:
						return "Invalid License";
					case AgentLicenseState.Free:
						return "Freeware Edition (No Management Console support)";
					case AgentLicenseState.Trial:
						// The format arguments are swapped, so the text reads, for example, "Trial
						// License (expires 5/1/2030)".
						return String.Format("Trial License ({1} {0})", expirationDate.ToShortDateString(),
							expiredOrExpires);
					case AgentLicenseState.ProductionLimited:
						return String.Format("Production License ({1} {0})", expirationDate.ToShortDateString(),
							expiredOrExpires);
					case AgentLicenseState.ProductionFull:
						return "Production License (no expiration date)";
					default:
						// A state added to AgentLicenseState without a case here makes this getter
						// throw.
						throw new InvalidOperationException("Unknown License State");
				}
			}
		}

		/// <summary>
		/// Determines whether the specified <see cref="System.Object"/> is equal to this instance.
		/// </summary>
		/// <param name="obj">The <see cref="System.Object"/> to compare with this instance.</param>
		/// <returns>
		/// <c>true</c> if the specified <see cref="System.Object"/> is equal to this instance; otherwise, <c>false</c>.
		/// </returns>
		public override bool Equals(object obj)
		{
			if (obj is AgentLicenseInfo)
			{
				AgentLicenseInfo info = (AgentLicenseInfo) obj;
				if (info.licenseState.Equals(this.licenseState))
					return info.expirationDate.Equals(this.expirationDate);
				return false;
			}
			return false;
		}

		/// <summary>
		/// Serves as a hash function for a particular type.
		/// </summary>
		/// <returns>
		/// A hash code for the current <see cref="T:System.Object"/>.
		/// </returns>
		public override int GetHashCode()
		{
			// Equal objects share state and date, so their hashes always match, as Equals
			// requires.
			return (this.expirationDate.GetHashCode() ^ this.licenseState.GetHashCode());
		}

		/// <summary>
		/// Returns a <see cref="System.String"/> that represents the current <see cref="System.Object"/>.
		/// </summary>
		/// <returns>
		/// A <see cref="System.String"/> that represents the current <see cref="System.Object"/>.
		/// </returns>
		public override string ToString()
		{
			return String.Format(
				"[AgentLicenseInfo] LicenseState: {0}, ExpirationDate: {1}", 
				this.licenseState,
				this.expirationDate);
		}
	}
}
