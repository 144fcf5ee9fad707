#region using


#endregion

namespace Indispensable.Mvc
{
	/// <summary>
	/// Provides strongly typed support for DispatchCommands to use with IDispatchHandlers.
	/// </summary>
	public class DispatchCommandCancelEventArgs<TCommandID> : DispatchCommandEventArgs<TCommandID>
	{
		/// <summary>
		/// False by default, so the action proceeds unless a handler sets it.
		/// </summary>
		private bool _cancel;

		/// <summary>
		/// The constructor for the DispatchCommandCancelEventArgs
		/// </summary>
		public DispatchCommandCancelEventArgs(DispatchCommand<TCommandID> command) : base(command)
		{
			_cancel = false;
		}

		/// <summary>
		/// Whether or not the action following the Before*() call will be canceled.
		/// </summary>
		public bool Cancel
		{
			get { return _cancel; }
			set { _cancel = value; }
		}
	}
}
