using System;
using System.Windows.Forms;

namespace Indispensable.Mvc.Binders
{
	/// <summary>
	/// Provides a RadioButtonBinder, which automatically subscribes and unsubscribes weak event references to
	/// and from a RadioButton and a DispatchCommand.
	/// </summary>
	/// <typeparam name="TCommandID">The type used to determine equality between DispatchCommands.</typeparam>
	public class RadioButtonBinder<TCommandID>
		: ControlBinder<RadioButton, TCommandID>
	{
		/// <summary>
		/// Initializes a new RadioButtonBinder around a DispatchCommand and RadioButton.
		/// </summary>
		/// <param name="command">The DispatchCommand that will be bound to the RadioButton.</param>
		/// <param name="radiobutton">The RadioButton to which the DispatchCommand will be bound.</param>
		protected RadioButtonBinder(DispatchCommand<TCommandID> command, RadioButton radiobutton)
			: base(command, radiobutton)
		{ }

		/// <summary>
		/// Creates a new instance of a IDispatchCommandBinder that is useful for binding RadioButtons to DispatchCommands.
		/// </summary>
		/// <param name="command">The DispatchCommand that will be bound to the RadioButton.</param>
		/// <param name="radiobutton">The RadioButton to which the DispatchCommand will be bound.</param>
		public static IDispatchCommandBinder<TCommandID> Create(DispatchCommand<TCommandID> command, object radiobutton)
		{
			ArgumentAid.AssertNotNull(radiobutton, "radiobutton");
			ArgumentAid.AssertIsTypeOf(typeof (RadioButton), radiobutton, "radiobutton");

			return new RadioButtonBinder<TCommandID>(command, (RadioButton) radiobutton);
		}

		/// <summary>
		/// Abstract method that should be overriden by inheritors to hook up functionality necessary to subscribe 
		/// a control-specific method with a command execute.
		/// </summary>
		protected override void AttachEvents()
		{
			// The base events stay attached, so a click still executes the command and
			// CheckedChanged additionally writes the checked state back.
			base.AttachEvents();
			Item.CheckedChanged += Item_CheckedChanged;
		}

		/// <summary>
		/// Abstract method that should be overriden by inheritors to hook up functionality necessary to unsubscribe 
		/// a control-specific method with a command execute.
		/// </summary>
		protected override void DetachEvents()
		{
			base.DetachEvents();
			Item.CheckedChanged -= Item_CheckedChanged;
		}

		/// <summary>
		/// Sets the RadioButton's properties to match those of the DispatchCommand.
		/// </summary>
		/// <param name="control">The control to update.</param>
		protected override void Update(RadioButton control)
		{
			base.Update(control);

			// Setting Checked raises CheckedChanged, which writes the same value back into the
			// command; the command's setter returns early on an equal value, so this does not
			// loop.
			control.Checked = Command.Checked;
		}

		/// <summary>
		/// Sets the DispatchCommand's properties to match those of the RadioButton.
		/// </summary>
		/// <param name="sender">The sender of the CheckedChanged event.</param>
		/// <param name="e">The CheckedChanged event args.</param>
		private void Item_CheckedChanged(object sender, EventArgs e)
		{
			// Checking a button in a group also clears its siblings, and each sibling bound to its
			// own command pushes false into that command.
			Command.Checked = Item.Checked;
		}
	}
}
