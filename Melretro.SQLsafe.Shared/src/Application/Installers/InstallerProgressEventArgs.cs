using System;

namespace Melretro.SQLsafe.Shared.Application.Installers
{
    /// <summary>
    /// Progress report; the value is stored as given, with no clamping to a 0 to 100 range.
    /// </summary>
    public sealed class InstallerProgressEventArgs : EventArgs
    {
        private readonly int _percent;

        /// <summary>
        /// Initializes a new instance of the <see cref="InstallerProgressEventArgs"/> class.
        /// </summary>
        /// <param name="percent">The percent.</param>
        public InstallerProgressEventArgs(int percent)
        {
            _percent = percent;
        }

        /// <summary>
        /// Gets the percent.
        /// </summary>
        /// <value>The percent.</value>
        public int Percent
        {
            get { return _percent; }
        }
    }
}
