// Stand-in for Bamboo.Prevalence (not on NuGet), written from the members Shared's StatusManager uses.
using System;

namespace Bamboo.Prevalence
{
	/// <summary>Raised by <see cref="PrevalenceEngine.Failure"/> when a command or a snapshot could not be written.</summary>
	public class PrevalenceFailureEventArgs : EventArgs
	{
		private readonly Exception _exception;

		public PrevalenceFailureEventArgs(Exception exception)
		{
			_exception = exception;
		}

		/// <summary>The error that stopped the write.</summary>
		public Exception Exception
		{
			get { return _exception; }
		}
	}

	/// <summary>Handler of <see cref="PrevalenceEngine.Failure"/>.</summary>
	public delegate void PrevalenceFailureEventHandler(object sender, PrevalenceFailureEventArgs e);
}
