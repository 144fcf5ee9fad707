using System;

namespace Melretro.SQLsafe.Shared.Service.Management
{
	/// <summary>
	/// Remoted interface of the management service, published under
	/// <see cref="SharedConstants.ManagementServiceManagerWellKnownName"/>.
	/// </summary>
	public interface IManagementServiceManager
	{
		bool Ping();

		/// <summary>True when the repository can be reached and the status queue is not full.</summary>
		bool RepositoryAvailable();

		Version GetVersion();

		ManagementServiceSystemMetrics GetSystemMetrics();

		ManagementServiceConfig GetManagementServiceConfig();

		[Obsolete("Use WriteManagementServiceConfig(ManagementServiceConfig, out string[]) instead.", true)]
		void SetManagementServiceConfig(ManagementServiceConfig config);

		/// <summary>Stores a new configuration; errors lists what could not be applied.</summary>
		void SetManagementServiceConfig(ManagementServiceConfig config, out string[] errors);

		bool TryRepositoryConnection(SqlServerDatabaseToken databaseToken, SqlServerAuthToken auth, out string[] messages);

		/// <summary>Throws when the repository cannot be used by a client of the given repository version.</summary>
		void TestRepositoryConnection(SqlServerConnectionToken connectionToken, Version clientRepositoryVersion);

		bool TrySmtpNotificationSettings(SmtpNotificationSettings settings, out string error);
	}
}
