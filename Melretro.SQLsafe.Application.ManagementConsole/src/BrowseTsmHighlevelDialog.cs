using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	/// <summary>
	/// Chooses a TSM high level among those of the backup objects a TSM server holds.
	/// </summary>
	public class BrowseTsmHighlevelDialog : BaseDialog
	{
		private readonly ListBox highLevels;
		private readonly Button okButton;

		public BrowseTsmHighlevelDialog()
		{
			Text = "Select TSM High Level";
			ClientSize = new Size(360, 260);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;

			highLevels = new ListBox { Location = new Point(12, 12), Size = new Size(336, 200), Sorted = true };
			okButton = new Button { Text = "OK", Location = new Point(192, 225), Size = new Size(75, 23), DialogResult = DialogResult.OK, Enabled = false, UseVisualStyleBackColor = true };
			var cancelButton = new Button { Text = "Cancel", Location = new Point(273, 225), Size = new Size(75, 23), DialogResult = DialogResult.Cancel, UseVisualStyleBackColor = true };
			highLevels.SelectedIndexChanged += delegate { okButton.Enabled = highLevels.SelectedItem != null; };
			highLevels.DoubleClick += delegate
			{
				if (highLevels.SelectedItem != null)
				{
					DialogResult = DialogResult.OK;
				}
			};
			Controls.AddRange(new Control[] { highLevels, okButton, cancelButton });
			AcceptButton = okButton;
			CancelButton = cancelButton;
		}

		/// <summary>The high level chosen.</summary>
		public string HighLevel
		{
			get { return highLevels.SelectedItem as string ?? string.Empty; }
		}

		/// <summary>
		/// Lists the high levels of the objects found: an archive's folder (its path up to the last
		/// \), or the object's own text.
		/// </summary>
		public void PopulateList(IEnumerable results)
		{
			var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			highLevels.Items.Clear();
			if (results == null)
			{
				return;
			}
			foreach (object result in results)
			{
				var header = result as BackupSetHeaderWithArchive;
				string name = header != null ? header.BackupArchiveFilename : Convert.ToString(result);
				if (string.IsNullOrEmpty(name))
				{
					continue;
				}
				int slash = name.LastIndexOf('\\');
				string highLevel = header != null && slash >= 0 ? name.Substring(0, slash) : name;
				if (found.Add(highLevel))
				{
					highLevels.Items.Add(highLevel);
				}
			}
		}
	}
}
