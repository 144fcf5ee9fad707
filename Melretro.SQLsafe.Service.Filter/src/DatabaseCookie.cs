/*
 * Identifies a database on a SQL Server instance so it can key dictionaries and name files. The
 * instance name is always matched without regard to case, and the database name by case only when
 * the cookie says so. The hash code is computed once from the same rules, so equal cookies hash
 * alike, and it is rebuilt after deserialization.
 */
using System;
using System.Runtime.Serialization;
using Melretro.SQLsafe.Shared;

namespace Melretro.SQLsafe.Service.Filter
{
    [Serializable]
    public sealed class DatabaseCookie : IEquatable<DatabaseCookie>
    {
        private readonly string instanceName;
        private readonly string databaseName;
        private readonly bool caseSensitive = true;
        /// <summary>
        /// Cached result of GenerateHashcode, assigned both after construction and after
        /// deserialization, which is why it is not readonly.
        /// </summary>
        private int hashcode;

        public DatabaseCookie(string instanceName, string databaseName, bool caseSensitive)
        {
            // The instance name must be non-empty, but an empty database name is accepted.
            ArgumentHelper.AssertNotNullOrEmpty(instanceName, "instanceName");
            ArgumentHelper.AssertNotNull(databaseName, "databaseName");

            this.instanceName = instanceName;
            this.databaseName = databaseName;
            this.caseSensitive = caseSensitive;

            GenerateHashcode();
        }

        public string InstanceName
        {
            get { return instanceName; }
        }

        public string DatabaseName
        {
            get { return databaseName; }
        }

        public bool CaseSensitive
        {
            get { return caseSensitive; }
        }

        public override bool Equals(object obj)
        {
            if (!(obj is DatabaseCookie))
                return false;

            return Equals((DatabaseCookie)obj);
        }

        public override int GetHashCode()
        {
            return hashcode;
        }

        public override string ToString()
        {
            return string.Format("DatabaseCookie [InstanceName={0}, DatabaseName={1}, CaseSensitive={2}, HashCode={3}]",
                                                    instanceName, databaseName, caseSensitive, hashcode);
        }

        public string GetUniqueName()
        {
            // Backslashes in a named instance become underscores, e.g. instance "HOST\SQL1" and
            // database "Sales" give "HOST_SQL1_Sales_" followed by the hash value.
            return string.Format("{0}_{1}_{2}", instanceName.Replace('\\', '_'), databaseName, hashcode);
        }

        [OnDeserialized]
        private void OnDeserializedMethod(StreamingContext context)
        {
            GenerateHashcode();
        }

        public bool Equals(DatabaseCookie other)
        {
            if (other == null)
                return false;

            // Both cookies must carry the same flag, so the database comparison below is
            // case-sensitive exactly when both are.
            if (caseSensitive.Equals(other.caseSensitive))
            {
                if (string.Equals(instanceName, other.instanceName, StringComparison.CurrentCultureIgnoreCase))
                {
                    if (string.Equals(databaseName, other.databaseName,
                        caseSensitive || other.caseSensitive ? StringComparison.CurrentCulture : StringComparison.CurrentCultureIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private void GenerateHashcode()
        {
            // Lowers the database name only when matching ignores case, mirroring Equals so that
            // "Sales" and "SALES" in case-insensitive cookies share one hash.
            hashcode = ArgumentHelper.GetHashCode(
                instanceName == null ? string.Empty : instanceName.ToLower(),
                databaseName == null ? string.Empty : (caseSensitive ? databaseName : databaseName.ToLower()));
        }
    }
}
