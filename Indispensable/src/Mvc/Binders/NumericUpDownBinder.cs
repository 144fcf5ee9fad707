using System.Windows.Forms;

namespace Indispensable.Mvc.Binders
{
	/// <summary>
	/// Provides a NumericUpDownBinder, which automatically subscribes and unsubscribes weak event references to
	/// and from a NumericUpDown and a DispatchCommand.
	/// </summary>
	/// <typeparam name="TCommandID">The type used to determine equality between DispatchCommands.</typeparam>
	public class NumericUpDownBinder<TCommandID> : ControlBinder<NumericUpDown, TCommandID>
	{
		/// <summary>
		/// Initializes a new NumericUpDownBinder around a DispatchCommand and NumericUpDown.
		/// </summary>
		/// <param name="command">The DispatchCommand that will be bound to the NumericUpDown.</param>
		/// <param name="updown">The NumericUpDown to which the DispatchCommand will be bound.</param>
		protected NumericUpDownBinder(DispatchCommand<TCommandID> command, NumericUpDown updown)
			: base(command, updown)
		{ }

		/// <summary>
		/// Creates a new instance of a IDispatchCommandBinder that is useful for binding NumericUpDown controls to DispatchCommands.
		/// </summary>
		/// <param name="command">The DispatchCommand that will be bound to the NumericUpDown.</param>
		/// <param name="updown">The NumericUpDown to which the DispatchCommand will be bound.</param>
		public static IDispatchCommandBinder<TCommandID> Create(DispatchCommand<TCommandID> command, object updown)
		{
			ArgumentAid.AssertNotNull(updown, "updown");
			ArgumentAid.AssertIsTypeOf(typeof (NumericUpDown), updown, "updown");

			return new NumericUpDownBinder<TCommandID>(command, (NumericUpDown) updown);
		}

		/// <summary>
		/// Sets the NumericUpDown's properties to match those of the DispatchCommand.
		/// </summary>
		/// <param name="control">The NumericUpDown to update.</param>
		protected override void Update(NumericUpDown control)
		{
			// Layout is suspended so that setting Value and then the common properties causes a
			// single relayout.
			control.SuspendLayout();
			//parse the current text into a number, bounding to the maximum and minimum
			//set this value before applying the common properties
			decimal value;
			// The command's Text holds the number; text that does not parse leaves Value unchanged
			// rather than throwing.
			if (decimal.TryParse(Command.Text, out value))
			{
				// NumericUpDown throws when Value is set outside its range, so the parsed value is
				// clamped, for example 150 becomes 100 when Maximum is 100.
				if (value < control.Minimum)
				{
					control.Value = control.Minimum;
				}
				else if (value > control.Maximum)
				{
					control.Value = control.Maximum;
				}
				else
				{
					control.Value = value;
				}
			}
			// Value is set before the base update, as the note above requires, so the common
			// properties are applied last.
			base.Update(control);
			control.ResumeLayout();
		}
	}
}
