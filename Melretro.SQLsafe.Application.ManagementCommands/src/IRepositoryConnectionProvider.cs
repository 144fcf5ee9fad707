using System.Data.SqlClient;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
    /// <summary>
    /// Provides a consistent access point to the SQLsafe Repository database.
    /// </summary>
    public interface IRepositoryConnectionProvider
    {
        /// <summary>
        /// Returns an open <see cref="SqlConnection"/> to the SQLsafe Repository database.
        /// </summary>
        /// <returns>A <see cref="SqlConnection"/> in an Open <see cref="ConnectionState"/> if the connection attempt was successful,
        /// otherwise returns <c>null</c>.</returns>
        SqlConnection OpenConnection();

        /// <summary>
        /// Returns an open <see cref="SqlConnection"/> to the SQLsafe Repository database.
        /// </summary>
        /// <param name="connection">When successful, this argument will contain an open <see cref="SqlConnection"/> object;
        /// otherwise, or when an exception is caught, this argument will receive a <c>null</c> value.</param>
        /// <returns><c>True</c> if the method returned a valid <see cref="SqlConnection"/>, otherwise <c>false</c>.</returns>
        bool TryOpenConnection(out SqlConnection connection);
    }
}
