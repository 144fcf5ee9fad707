/*
 * Event data that carries an ApplicationMode value, set by the constructor and replaceable
 * afterward through the public setter.
 */
using System;


namespace Melretro.SQLsafe.Application.ManagementConsole
{
	public class ApplicationModeChangedEventArgs : EventArgs
	{
		private ApplicationMode applicationMode;
		public ApplicationMode ApplicationMode {
			get {
				return applicationMode;
			}
			// Any holder of this instance can overwrite the mode after construction.
			set {
				applicationMode = value;
			}
		}

		public ApplicationModeChangedEventArgs(ApplicationMode applicationMode) {
			this.applicationMode = applicationMode;
		}
	}
}
