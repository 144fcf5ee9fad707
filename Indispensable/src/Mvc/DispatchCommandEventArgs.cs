#region using

using System;

#endregion

namespace Indispensable.Mvc
{
	/// <summary>
	/// Provides strongly typed support for DispatchCommands to use with IDispatchHandlers.
	/// </summary>
	public class DispatchCommandEventArgs<TCommandID> : System.EventArgs
	{
		private readonly DispatchCommand<TCommandID> _command;

		/// <summary>
		/// The constructor for the DispatchCommandEventArgs
		/// </summary>
		public DispatchCommandEventArgs(DispatchCommand<TCommandID> command)
		{
			_command = command;
		}

		/// <summary>
		/// The command that is being executed (for convenience)
		/// </summary>
		public DispatchCommand<TCommandID> Command
		{
			get { return _command; }
		}
	}
}
