using System;


using System.Data.SqlClient;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
    /// <summary>
    /// A command model that <em>requires</em> active access to the current repository server.
    /// </summary>
    public class RepositoryCommandModel : CommandModel, IDisposable
    {
        /// <summary>
        /// Volatile so a read of Disposed on another thread, including the finalizer thread, sees
        /// the latest write.
        /// </summary>
        volatile bool disposed;
        IRepositoryConnectionProvider repository;

        /// <summary>
        /// Initializes a new instance of the <see cref="RepositoryCommandModel"/> class.
        /// </summary>
        public RepositoryCommandModel()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RepositoryCommandModel"/> class using the specified repository connection provider.
        /// </summary>
        /// <param name="repository">The repository connection provider to use for this command model.</param>
        public RepositoryCommandModel(IRepositoryConnectionProvider repository)
        {
            this.repository = repository;
        }

        ~RepositoryCommandModel()
        {
            // Passes false because other managed objects may already be finalized; overrides must
            // not touch them on this path.
            Dispose(false);
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="RepositoryCommandModel"/> is disposed.
        /// </summary>
        /// <value><c>true</c> if disposed; otherwise, <c>false</c>.</value>
        public bool Disposed
        {
            get 
            { 
                return this.disposed; 
            }
        }

        /// <summary>
        /// Gets or sets the connection provider that provides the current repository connection.
        /// </summary>
        /// <value>The repository connection provider.</value>
        public IRepositoryConnectionProvider Repository
        {
            get
            {
                return this.repository;
            }
            set
            {
                this.repository = value;
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Disposes this command model.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Stops the finalizer from running Dispose(false) again after an explicit dispose.
            GC.SuppressFinalize(this);
        }      

        #endregion

        /// <summary>
        /// Gets the current open connection to the repository server.
        /// </summary>
        /// <returns>A new <see cref="SqlConnection"/> to the repository.</returns>
        protected SqlConnection GetRepositoryConnection()
        {
                // No null guard here: Repository must be set before calling, or this throws.
                return repository.OpenConnection();
        }

        /// <summary>
        /// Attempts to open a connection to the repository.
        /// </summary>
        /// <param name="connection">Outputs a new <see cref="SqlConnection"/> to the repository if one could be opened; otherwise null.</param>
        /// <returns><c>true</c> if a connection was opened; otherwise, <c>false</c>.</returns>
        protected bool TryGetRepositoryConnection(out SqlConnection connection)
        {
            // A model built without a provider reports failure instead of throwing.
            if (this.repository == null)
            {
                connection = null;
                return false;
            }

            return this.repository.TryOpenConnection(out connection);
        }

        /// <summary>
        /// Disposes of this object and , if <paramref name="disposing"/>, releases the resources used by this object.
        /// </summary>
        /// <param name="disposing">Set to <c>true</c> to release the resources used by this object.</param>
        public virtual void Dispose(bool disposing)
        {
            // Marks the object disposed on both the explicit and the finalizer path. This base
            // releases nothing, so the repository provider stays with whoever supplied it.
            this.disposed = true;
        }
    }
}
