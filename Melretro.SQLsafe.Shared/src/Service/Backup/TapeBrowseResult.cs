/*
 * Bundles the outcome of a tape browse: the results list, the updated storage configuration
 * options and any exception, each set once in the constructor and exposed read-only.
 */
using System;
using System.Collections;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    [Serializable]
    public class TapeBrowseResult
    {
        private readonly Exception exception;
        private readonly ArrayList result;
        private readonly Hashtable updatedStorageConfigOptions;

        /// <summary>
        /// No argument is checked, so any of the three may be null, and the caller's list and table
        /// are kept by reference, not copied.
        /// </summary>
        public TapeBrowseResult(Hashtable updatedStorageConfigOptions, ArrayList result, Exception exception)
        {
            this.updatedStorageConfigOptions = updatedStorageConfigOptions;
            this.result = result;
            this.exception = exception;
        }

        public Exception Exception
        {
            get { return exception; }
        }

        public ArrayList Results
        {
            get { return result; }
        }

        public Hashtable UpdatedStorageConfigOptions
        {
            get { return updatedStorageConfigOptions; }
        }
    }
}
