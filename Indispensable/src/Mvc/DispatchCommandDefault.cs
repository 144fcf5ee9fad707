#region using

using System;

#endregion

namespace Indispensable.Mvc
{
	/// <summary>
	/// Holds default state values that can be applied to a DispatchCommand.
	/// </summary>
	/// <typeparam name="TCommandID">The type used to determine equality between DispatchCommands.</typeparam>
	public sealed class DispatchCommandDefault<TCommandID>
	{
		private Nullable<bool> _visible;
		private Nullable<bool> _enabled;
		private string _text;

		internal DispatchCommandDefault()
		{
			_visible = true;
			// Commands are disabled by default, which differs from a new command's own enabled
			// default of true.
			_enabled = false;
			// A null text leaves the command's current text unchanged, as null means for each
			// property here.
			_text = null;
		}

		internal DispatchCommandDefault(bool visible, bool enabled, string text)
		{
			_visible = visible;
			_enabled = enabled;
			_text = text;
		}

		/// <summary>
		/// The default Visible state, or null to leave it unchanged.
		/// </summary>
		public Nullable<bool> Visible
		{
			get { return _visible; }
			set { _visible = value; }
		}

		/// <summary>
		/// The default Enabled state, or null to leave it unchanged.
		/// </summary>
		public Nullable<bool> Enabled
		{
			get { return _enabled; }
			set { _enabled = value; }
		}

		/// <summary>
		/// The default Text, or null to leave it unchanged.
		/// </summary>
		public string Text
		{
			get { return _text; }
			set { _text = value; }
		}

		internal void Apply(DispatchCommand<TCommandID> command)
		{
			try
			{
				// Grouping the changes means binders refresh once at EndUpdate rather than once
				// per property.
				command.BeginUpdate();
				if (_enabled.HasValue)
				{
					command.Enabled = _enabled.Value;
				}
				if (_visible.HasValue)
				{
					command.Visible = _visible.Value;
				}
				if (_text != null)
				{
					command.Text = _text;
				}
			}
			finally
			{
				// EndUpdate in finally keeps the update count balanced even if a setter throws, so
				// binders do not stay suspended.
				command.EndUpdate();
			}
		}
	}
}
