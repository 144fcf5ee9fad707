using System.Collections.Generic;
using System.ComponentModel;

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages
{
	/// <summary>
	/// Raised when a wizard page is validated. A silent validation (after a page change) only
	/// decides whether the page may be left; a full one (Next, Finish) shows the critical
	/// messages and may ask the user.
	/// </summary>
	public class PageValidatingEventArgs : CancelEventArgs
	{
		private readonly bool silent;
		private readonly List<ValidationMessage> criticalMessages = new List<ValidationMessage>();

		public PageValidatingEventArgs(bool silent)
		{
			this.silent = silent;
		}

		public bool Silent
		{
			get { return silent; }
		}

		public IList<ValidationMessage> CriticalMessages
		{
			get { return criticalMessages; }
		}
	}
}
