/*
 * Wraps an exception as event data and hands it back through the read-only Exception property.
 */
using System;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	public sealed class RestoreWizardErrorEvent : EventArgs
	{
		private readonly Exception e;

		public RestoreWizardErrorEvent(Exception e)
		{
			this.e = e;
		}

		public Exception Exception
		{
			get { return e; }
		}
	}
}
