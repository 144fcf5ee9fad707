/*
 * Declares the shared fields, the binding-attempt constant and a connection callback type used by
 * the refresh scheduler.
 */
using System.Threading;

using SqlConnection = System.Data.SqlClient.SqlConnection;

namespace Licensing
{
    internal static partial class RefreshScheduler
    {
        #region Constants

        private const int TimeBetweenBindingAttempts = 43200;

        #endregion Constants

        #region Fields

        /// <summary>
        /// The field is volatile, so a change made on one thread is seen by the polling thread
        /// without a lock.
        /// </summary>
        private static volatile bool _shouldPoll;
        private static Thread m_thread = null;

        #endregion Fields

        #region Nested Types

        /// <summary>
        /// A callback that receives an open repository connection.
        /// </summary>
        internal delegate void ConnectionHandler(SqlConnection connection);

        #endregion Nested Types
    }
}
