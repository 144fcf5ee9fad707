/*
 * Lists e-mail addresses as check boxes: the ones already in SelectedAddresses start checked, and
 * the addresses from the stored procedure are added unchecked. Duplicates are dropped by address,
 * ignoring case, and the first one seen wins, so a preset address is never listed twice. When the
 * dialog closes with OK, SelectedAddresses is refilled from the checked entries. Callers fill
 * SelectedAddresses before showing the dialog and read it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Net.Mail;
using System.Windows.Forms;
using Melretro.SQLsafe.Shared;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	/// <summary>
	/// Chooses e-mail recipients among the addresses the repository's policies notify, and those
	/// already chosen.
	/// </summary>
	public class SelectEmailFromRepositoryDialog : BaseDialog
	{
		private readonly List<MailAddress> selectedAddresses = new List<MailAddress>();
		private readonly CheckedListBox addresses;

		public SelectEmailFromRepositoryDialog()
		{
			Text = "Select E-mail Recipients";
			ClientSize = new Size(360, 280);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;

			// Sorted orders entries by their text, so preset addresses are not kept at the top.
			addresses = new CheckedListBox { Location = new Point(12, 12), Size = new Size(336, 220), CheckOnClick = true, Sorted = true };
			var okButton = new Button { Text = "OK", Location = new Point(192, 245), Size = new Size(75, 23), DialogResult = DialogResult.OK, UseVisualStyleBackColor = true };
			var cancelButton = new Button { Text = "Cancel", Location = new Point(273, 245), Size = new Size(75, 23), DialogResult = DialogResult.Cancel, UseVisualStyleBackColor = true };
			Controls.AddRange(new Control[] { addresses, okButton, cancelButton });
			AcceptButton = okButton;
			CancelButton = cancelButton;
		}

		/// <summary>The addresses chosen: those to check on opening, those checked after OK.</summary>
		public IList<MailAddress> SelectedAddresses
		{
			get { return selectedAddresses; }
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (MailAddress address in selectedAddresses)
			{
				if (known.Add(address.Address))
				{
					addresses.Items.Add(address.ToString(), true);
				}
			}
			DataTable table;
			// If the query fails, only the preset addresses are shown.
			if (!RepositoryConnectionManager.TryExecQuerySP("ms_EnumPolicyEmailAddresses", out table))
			{
				Logger.Warn("The e-mail addresses of the repository's policies could not be read.");
				return;
			}
			using (table)
			{
				foreach (DataRow row in table.Rows)
				{
					try
					{
						// A value that is not a valid address throws FormatException, and its row
						// is skipped.
						var address = new MailAddress(Convert.ToString(row["email_address"]));
						if (known.Add(address.Address))
						{
							addresses.Items.Add(address.ToString(), false);
						}
					}
					catch (FormatException)
					{
					}
				}
			}
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			base.OnFormClosing(e);
			if (DialogResult == DialogResult.OK)
			{
				// The list is cleared only on OK, so Cancel leaves the caller's list unchanged.
				selectedAddresses.Clear();
				foreach (object item in addresses.CheckedItems)
				{
					// Items hold MailAddress.ToString() text, including any display name, and the
					// constructor parses that text back.
					selectedAddresses.Add(new MailAddress((string)item));
				}
			}
		}
	}
}
