using System;

namespace Melretro.SQLsafe.Shared.Application.Installers
{
    /// <summary>
    /// Carries a CPU family choice back from a handler; Cancel starts false, so a handler that sets
    /// nothing lets the operation go on.
    /// </summary>
    public class InstallerCpuFamilyRequestEventArgs : EventArgs
    {
        /// <summary>
        /// Left at the default enum value until a handler assigns it.
        /// </summary>
        private WmiHelper.CpuFamily _cpuFamily;
        private bool _cancel;

        /// <summary>
        /// Initializes a new instance of the <see cref="InstallerCpuFamilyRequestEventArgs"/> class.
        /// </summary>
        public InstallerCpuFamilyRequestEventArgs()
        {
            _cancel = false;
        }

        /// <summary>
        /// Gets or sets the CPU family.
        /// </summary>
        /// <value>The CPU family.</value>
        public WmiHelper.CpuFamily CpuFamily
        {
            get { return _cpuFamily; }
            set { _cpuFamily = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to cancel the operation.
        /// </summary>
        /// <value><c>true</c> if cancel; otherwise, <c>false</c>.</value>
        public bool Cancel
        {
            get { return _cancel; }
            set { _cancel = value; }
        }
    }
}
