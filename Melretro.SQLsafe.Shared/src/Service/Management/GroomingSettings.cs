using System;
using System.Data.SqlClient;
using System.Globalization;

namespace Melretro.SQLsafe.Shared.Service.Management
{
	/// <summary>
	/// Repository grooming settings of the management service (held by its grooming scheduler), kept
	/// in the repository's configuration properties: the daily window (groom_start "HHmm" and
	/// groom_duration minutes), the number of statuses deleted at a time (groom_number, -1 turns
	/// grooming off) and the days that statuses and history are kept (groom_retain).
	/// </summary>
	public sealed class GroomingSettings
	{
		public GroomingSettings()
		{
			Start = Parse(SharedConstants.RepositoryGrooming_Start_Default);
			DurationMinutes = int.Parse(SharedConstants.RepositoryGrooming_Duration_Default);
			Number = int.Parse(SharedConstants.RepositoryGrooming_Number_Default);
			RetainDays = int.Parse(SharedConstants.RepositoryGrooming_Retain_Default);
		}

		/// <summary>Time of day the grooming window opens.</summary>
		public TimeSpan Start { get; set; }

		public int DurationMinutes { get; set; }

		/// <summary>Statuses deleted at a time; -1 when grooming is off.</summary>
		public int Number { get; set; }

		public int RetainDays { get; set; }

		/// <summary>False when the number is -1 (<see cref="SharedConstants.RepositoryGrooming_Number_Disabled"/>) or none.</summary>
		public bool Enabled
		{
			get { return Number > 0; }
		}

		/// <summary>Reads the settings from the repository; a setting it does not hold keeps its default.</summary>
		public void Load(SqlConnection connection)
		{
			string start;
			int value;
			if (RepositoryRegistry.TryGetValue(connection, SharedConstants.RepositoryGrooming_Start_Name, out start))
				Start = Parse(start);
			if (RepositoryRegistry.TryGetValue(connection, SharedConstants.RepositoryGrooming_Duration_Name, out value))
				DurationMinutes = value;
			if (RepositoryRegistry.TryGetValue(connection, SharedConstants.RepositoryGrooming_Number_Name, out value))
				Number = value;
			if (RepositoryRegistry.TryGetValue(connection, SharedConstants.RepositoryGrooming_Retain_Name, out value))
				RetainDays = value;
		}

		/// <summary>The start of the grooming window that <paramref name="time"/> falls in; null when it falls in none.</summary>
		public DateTime? GetWindowStart(DateTime time)
		{
			DateTime start = time.Date + Start;
			if (start > time)
				start = start.AddDays(-1);
			return time < start.AddMinutes(DurationMinutes) ? start : (DateTime?)null;
		}

		private static TimeSpan Parse(string hhmm)
		{
			return TimeSpan.ParseExact(hhmm.Trim().PadLeft(4, '0'), "hhmm", CultureInfo.InvariantCulture);
		}
	}
}
