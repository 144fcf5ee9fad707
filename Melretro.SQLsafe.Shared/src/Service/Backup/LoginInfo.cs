using System;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
	/// <summary>
	/// A SQL Server login saved with a backup (IncludeLogins) so a restore can recreate it.
	/// </summary>
	[Serializable]
	public sealed class LoginInfo
	{
		private string name = string.Empty;
		private string databaseUser = string.Empty;
		private string language = string.Empty;
		private byte[] hash = new byte[0];
		private byte[] sid = new byte[0];
		private int options;

		/// <summary>Server roles of the login, separated by commas (archives from 6.2.3 on).</summary>
		public string roleString;

		public string Name
		{
			get { return name; }
			set { name = value ?? string.Empty; }
		}

		/// <summary>Database user the login maps to.</summary>
		public string DatabaseUser
		{
			get { return databaseUser; }
			set { databaseUser = value ?? string.Empty; }
		}

		/// <summary>Default language of the login.</summary>
		public string Language
		{
			get { return language; }
			set { language = value ?? string.Empty; }
		}

		/// <summary>Password hash of the login.</summary>
		public byte[] Hash
		{
			get { return hash; }
			set { hash = value ?? new byte[0]; }
		}

		public byte[] Sid
		{
			get { return sid; }
			set { sid = value ?? new byte[0]; }
		}

		/// <summary>Login status flags as SQL Server stores them.</summary>
		public int Options
		{
			get { return options; }
			set { options = value; }
		}
	}
}
