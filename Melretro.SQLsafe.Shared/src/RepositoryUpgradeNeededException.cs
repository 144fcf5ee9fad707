using System;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// Thrown when the repository database is of an older version than this SQLsafe uses and must
    /// be upgraded first.
    /// </summary>
    [Serializable]
    public class RepositoryUpgradeNeededException : SQLsafeException
    {
        public RepositoryUpgradeNeededException()
            : base("The repository database must be upgraded to this version of SQLsafe.")
        {
        }

        protected RepositoryUpgradeNeededException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}
