using System;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// Thrown when the repository database does not exist on the SQL Server named for it.
    /// </summary>
    [Serializable]
    public class RepositoryNotFoundException : SQLsafeException
    {
        public RepositoryNotFoundException()
            : base("The repository database does not exist.")
        {
        }

        protected RepositoryNotFoundException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}
