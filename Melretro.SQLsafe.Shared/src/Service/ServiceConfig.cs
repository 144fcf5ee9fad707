/*
 * Base settings shared by service configs: a flag to flush after each command and a status cache
 * folder stored relative to the shared path. CopyTo lets subclasses copy these two fields when
 * they clone themselves.
 */
using System;
using System.IO;

namespace Melretro.SQLsafe.Shared.Service
{
    [Serializable]
    public abstract class ServiceConfig
    {
        private bool prevalenceFlushAfterCommand;
        private string statusCacheDir;

        protected ServiceConfig ()
        {
            this.prevalenceFlushAfterCommand = false;
        }

        public bool PrevalenceFlushAfterCommand
        {
            get { return this.prevalenceFlushAfterCommand; }
            set { this.prevalenceFlushAfterCommand = value; }
        }

        public string StatusCacheDir
        {
            // The stored path is combined with RegistrySettings.SharedPath on every read. Null is
            // stored as an empty string, so the result is then the shared path itself.
            get { return Path.Combine (RegistrySettings.SharedPath, statusCacheDir); }
            protected set { statusCacheDir = value ?? string.Empty; }
        }

        protected void CopyTo (ServiceConfig config)
        {
            // The target must not be null. Only this class's private fields are copied.
            if (config == null) { throw new ArgumentNullException ("config"); }

            config.prevalenceFlushAfterCommand = this.prevalenceFlushAfterCommand;
            config.statusCacheDir = this.statusCacheDir;
        }
    }
}
