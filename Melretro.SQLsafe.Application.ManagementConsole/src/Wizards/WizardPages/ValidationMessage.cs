using System.Windows.Forms;

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages
{
	/// <summary>
	/// A validation failure, with the control to focus when it is shown.
	/// </summary>
	public class ValidationMessage
	{
		private readonly string text;
		private readonly Control control;

		public ValidationMessage(string text) : this(text, null)
		{
		}

		public ValidationMessage(string text, Control control)
		{
			this.text = text;
			this.control = control;
		}

		public string Text
		{
			get { return text; }
		}

		public Control Control
		{
			get { return control; }
		}

		public override string ToString()
		{
			return text;
		}
	}
}
