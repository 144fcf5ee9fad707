/*
 * A NumericUpDown that writes each key event to the console and swallows the Return key in its
 * text box, so Enter never reaches the base handlers and causes no beep.
 */
using System.Windows.Forms;
using System;

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages.ControlParts
{
    internal sealed class NumericUpDown2 : NumericUpDown
    {
        protected override void OnKeyDown(KeyEventArgs e)
        {
            Console.WriteLine("OnKeyDown: {0}", e.KeyCode);
            base.OnKeyDown (e);
        }

        protected override void OnTextBoxKeyDown(object source, KeyEventArgs e)
        {
            Console.WriteLine("OnTextboxKeyDown: {0}", e.KeyCode);
            if (e.KeyCode == System.Windows.Forms.Keys.Return)
			{
				//Suppress the "ding" when they hit return
				e.SuppressKeyPress =true;
				e.Handled = true;
			}
			else
				base.OnTextBoxKeyDown(source, e);
        }

        protected override void OnTextBoxKeyPress(object source, KeyPressEventArgs e)
        {
            Console.WriteLine("OnTextboxKeyPress: {0}", e.KeyChar);
            // Return arriving as a carriage-return character is marked handled here too, so the
            // base key-press handling never sees it.
            if (e.KeyChar == '\r')
			{
				e.Handled = true;
			}
			else
				base.OnTextBoxKeyPress(source, e);
        }
    }
}
