using System;
using System.Text;
using Melretro.SQLsafe.Shared;

namespace Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration
{
    /// <summary>
    /// Holds a human readable description of a DatabaseStatus (which is a C# enum) value.
    /// </summary>
    public sealed class DatabaseStatusDescriptor
    {
       private readonly DatabaseStatus databaseStatus;

       private DatabaseStatusDescriptor(DatabaseStatus databaseStatus)
       {
           this.databaseStatus = databaseStatus;
       }

       /// <summary>
       /// Returns the wrapped database status.
       /// </summary>
       public DatabaseStatus DatabaseStatus
       {
           get { return databaseStatus; }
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
           if (obj is DatabaseStatusDescriptor)
               return databaseStatus.Equals(((DatabaseStatusDescriptor)obj).databaseStatus);
           else if (obj is DatabaseStatus)
               return databaseStatus.Equals((DatabaseStatus)obj);
           else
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
           return databaseStatus.GetHashCode();
       }

       /// <summary>
       /// Returns a <see cref="System.String"/> that represents the current <see cref="System.Object"/>.
       /// </summary>
       /// <returns>
       /// A <see cref="System.String"/> that represents the current <see cref="System.Object"/>.
       /// </returns>
       public override string ToString()
       {
           return ToString(databaseStatus);
       }

       /// <summary>
       /// Returns a string representing the status.
       /// </summary>
       /// <param name="databaseStatus">Status flags of the database.</param>
       /// <returns>Human readable description combining all set flags in the status</returns>
       /// <remarks>Flags are hardcoded here. Addition of a new flag will silently
       /// break this method.  Since this status is readonly, it is supposed to change
       /// with a version of SQL Server.  An aftermath of DBCC DBINFO using text dump.  We will
       /// change this to use flags when SQL Server returns bit flag encoded results.</remarks>
       public static string ToString(DatabaseStatus databaseStatus)
       {
           StringBuilder description = new StringBuilder();
           // Offline hides every other flag, so an offline database only ever shows "Offline".
           if (IsSet(databaseStatus, DatabaseStatus.Offline))
           {
               // if database is offline we don't want to be misleaded by any other messages
               description.Append("Offline, ");

           }
           else
           {
               // This test only works if None is zero: with None as zero, (status & 0) == 0 is
               // always true, so "Online" is shown for every status that is not offline.
               if (IsSet(databaseStatus, DatabaseStatus.None))
                   description.Append("Online, ");
               if (IsSet(databaseStatus, DatabaseStatus.Loading))
                   description.Append("Loading, ");
               if (IsSet(databaseStatus, DatabaseStatus.RecoveryPending))
                   description.Append("Recovery Pending, ");
               if (IsSet(databaseStatus, DatabaseStatus.Recovering))
                   description.Append("Recovering, ");
               if (IsSet(databaseStatus, DatabaseStatus.NotRecovered))
                   description.Append("Not Recovered, ");
               if (IsSet(databaseStatus, DatabaseStatus.ReadOnly))
                   description.Append("Read-Only, ");
               if (IsSet(databaseStatus, DatabaseStatus.SingleUser))
                   description.Append("Single User, ");
               if (IsSet(databaseStatus, DatabaseStatus.EmergencyMode))
                   description.Append("Emergency Mode, ");
           }

           // This assumes at least one ", " was appended. If nothing was appended, Length becomes
           // -2 and throws ArgumentOutOfRangeException.
           description.Length -= 2; //remove trailing ", "

           return description.ToString();
       }

       /// <summary>
       /// Returns true if the specified flag is currently set.
       /// </summary>
       /// <param name="flag">Flag to check</param>
       /// <returns>true if the specified flag is currently set.</returns>
       public bool IsSet(DatabaseStatus flag)
       {
           return IsSet(databaseStatus, flag);
       }

       private static bool IsSet(DatabaseStatus status, DatabaseStatus flag)
       {
           // Every bit in flag must be set, so a combined flag matches only when all its bits are
           // present.
           return (status & flag) == flag;
       }
    }
}
