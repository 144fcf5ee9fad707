using System;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// Thrown when the repository (or the status queue in front of it) cannot take the request.
    /// </summary>
    [Serializable]
    public class RepositoryNotAvailableException : SQLsafeException
    {
        public RepositoryNotAvailableException()
            : base("The repository is not available.")
        {
        }

        public RepositoryNotAvailableException(string message)
            : base(message)
        {
        }

        public RepositoryNotAvailableException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected RepositoryNotAvailableException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}
