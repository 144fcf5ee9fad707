using System;
using System.Windows.Forms;

namespace Indispensable.Mvc.Binders
{
	/// <summary>
	/// Provides a generic ControlBinder, which automatically subscribes and unsubscribes weak event references to
	/// and from a Control and a DispatchCommand.
	/// </summary>
	/// <typeparam name="TControl">The specific Control type that will be bound.</typeparam>
	/// <typeparam name="TCommandID">The type used to determine equality between DispatchCommands.</typeparam>
	public class ControlBinder<TControl, TCommandID> : DispatchCommandBinder<TControl, TCommandID>
		where TControl : Control
	{
		/// <summary>
		/// Serializes updates that are marshalled from other threads, including the synchronous
		/// CreateControl call through Invoke, so two threads do not race to create the handle.
		/// </summary>
		private readonly object _updateSync = new object();

		/// <summary>
		/// Initializes a new ControlBinder with a specific Control type.
		/// </summary>
		/// <param name="command">The DispatchCommand that will be bound to the Control.</param>
		/// <param name="control">The Control to which the DispatchCommand will be bound.</param>
		protected ControlBinder(DispatchCommand<TCommandID> command, TControl control)
			: base(command, control)
		{ }

		/// <summary>
		/// Subscribes the control's Click event to the DispatchCommand.
		/// </summary>
		protected override void AttachEvents()
		{
			Item.Click += ExecuteEventHandler;
		}

		/// <summary>
		/// Unsubscribes the control's Click event from the DispatchCommand.
		/// </summary>
		protected override void DetachEvents()
		{
			Item.Click -= ExecuteEventHandler;
		}

		/// <summary>
		/// Sets the Control's properties to match those of the DispatchCommand.
		/// </summary>
		/// <param name="control">The Control to update.</param>
		protected virtual void Update(TControl control)
		{
			DispatchCommand<TCommandID> command = Command;

			control.Text = command.Text;
			control.Enabled = command.Enabled;
			control.Visible = command.Visible;
		}

		/// <summary>
		/// Updates the control to match the state of the DispatchCommand, on the control's own thread.
		/// </summary>
		public sealed override void Update()
		{
			if (!IsAlive)
			{
				return;
			}
			TControl ctrl = Item;

			// The owning thread never waits on the shared lock, so a worker blocked in Invoke
			// cannot stall it.
			lock (ctrl.InvokeRequired ? _updateSync : new object())
			{
				try
				{
					if (ctrl.InvokeRequired)
					{
						if (!ctrl.IsHandleCreated)
						{
							ctrl.Invoke((MethodInvoker) delegate { ctrl.CreateControl(); });
						}
						if (ctrl.IsHandleCreated)
						{
							ctrl.BeginInvoke((MethodInvoker) delegate { Update(ctrl); });
						}
						return;
					}
					Update(ctrl);
				}
				catch (NullReferenceException)
				{
					/* The control went away while it was being updated. */
				}
			}
		}
	}

	/// <summary>
	/// Provides a ControlBinder, which automatically subscribes and unsubscribes weak event references to
	/// and from a Control and a DispatchCommand.
	/// </summary>
	/// <typeparam name="TCommandID">The type used to determine equality between DispatchCommands.</typeparam>
	public class ControlBinder<TCommandID> : ControlBinder<Control, TCommandID>
	{
		/// <summary>
		/// Initializes a new ControlBinder around a DispatchCommand and Control.
		/// </summary>
		/// <param name="command">The DispatchCommand that will be bound to the Control.</param>
		/// <param name="control">The Control to which the DispatchCommand will be bound.</param>
		protected ControlBinder(DispatchCommand<TCommandID> command, Control control)
			: base(command, control)
		{ }

		/// <summary>
		/// Creates a new instance of a IDispatchCommandBinder that is useful for binding Controls to DispatchCommands.
		/// </summary>
		/// <param name="command">The DispatchCommand that will be bound to the Control.</param>
		/// <param name="control">The Control to which the DispatchCommand will be bound.</param>
		public static IDispatchCommandBinder<TCommandID> Create(DispatchCommand<TCommandID> command, object control)
		{
			ArgumentAid.AssertNotNull(control, "control");
			ArgumentAid.AssertIsTypeOf(typeof (Control), control, "control");

			return new ControlBinder<TCommandID>(command, (Control) control);
		}
	}

	/// <summary>
	/// Provides a CheckBoxBinder, which automatically subscribes and unsubscribes weak event references to
	/// and from a CheckBox and a DispatchCommand.
	/// </summary>
	/// <typeparam name="TCommandID">The type used to determine equality between DispatchCommands.</typeparam>
	public class CheckBoxBinder<TCommandID> : ControlBinder<CheckBox, TCommandID>
	{
		/// <summary>
		/// Initializes a new CheckBoxBinder around a DispatchCommand and CheckBox.
		/// </summary>
		/// <param name="command">The DispatchCommand that will be bound to the CheckBox.</param>
		/// <param name="checkbox">The CheckBox to which the DispatchCommand will be bound.</param>
		protected CheckBoxBinder(DispatchCommand<TCommandID> command, CheckBox checkbox)
			: base(command, checkbox)
		{ }

		/// <summary>
		/// Creates a new instance of a IDispatchCommandBinder that is useful for binding CheckBoxes to DispatchCommands.
		/// </summary>
		/// <param name="command">The DispatchCommand that will be bound to the CheckBox.</param>
		/// <param name="checkbox">The CheckBox to which the DispatchCommand will be bound.</param>
		public static IDispatchCommandBinder<TCommandID> Create(DispatchCommand<TCommandID> command, object checkbox)
		{
			ArgumentAid.AssertNotNull(checkbox, "checkbox");
			ArgumentAid.AssertIsTypeOf(typeof (CheckBox), checkbox, "checkbox");

			return new CheckBoxBinder<TCommandID>(command, (CheckBox) checkbox);
		}

		protected override void AttachEvents()
		{
			base.AttachEvents();
			Item.CheckedChanged += Item_CheckedChanged;
		}

		protected override void DetachEvents()
		{
			base.DetachEvents();
			Item.CheckedChanged -= Item_CheckedChanged;
		}

		/// <summary>
		/// Sets the CheckBox's properties to match those of the DispatchCommand.
		/// </summary>
		/// <param name="control">The control to update.</param>
		protected override void Update(CheckBox control)
		{
			base.Update(control);
			control.Checked = Command.Checked;
		}

		private void Item_CheckedChanged(object sender, EventArgs e)
		{
			Command.Checked = Item.Checked;
		}
	}
}
