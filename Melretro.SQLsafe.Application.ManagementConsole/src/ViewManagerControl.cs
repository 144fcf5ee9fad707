using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Melretro.SQLsafe.Shared;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	/// <summary>
	/// A view shown by a <see cref="ViewManagerControl{TKey}"/>: a title and the control.
	/// </summary>
	public class ViewItem
	{
		private readonly string title;
		private readonly Control control;

		public ViewItem(string title, Control control)
		{
			ArgumentHelper.AssertNotNull(control, "control");
			this.title = title ?? string.Empty;
			this.control = control;
		}

		public string Title
		{
			get { return title; }
		}

		public Control Control
		{
			get { return control; }
		}
	}

	/// <summary>
	/// Holds one view per key and shows the selected one, under a title bar; a key with no view
	/// shows none.
	/// </summary>
	public class ViewManagerControl<TKey> : UserControl
	{
		private readonly Dictionary<TKey, ViewItem> views = new Dictionary<TKey, ViewItem>();
		private readonly Label titleLabel;
		private readonly Panel viewPanel;
		private TKey selectedView;
		private bool hasSelection;

		public ViewManagerControl()
		{
			viewPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
			titleLabel = new Label
			{
				Dock = DockStyle.Top,
				Height = 28,
				Padding = new Padding(8, 0, 0, 0),
				TextAlign = ContentAlignment.MiddleLeft,
				Font = new Font("Tahoma", 11F, FontStyle.Bold),
				ForeColor = Color.White,
				BackColor = Color.FromArgb(66, 96, 140)
			};
			Controls.Add(viewPanel);
			Controls.Add(titleLabel);
		}

		public void AddView(TKey key, ViewItem view)
		{
			ArgumentHelper.AssertNotNull(view, "view");
			views.Add(key, view);
			view.Control.Dock = DockStyle.Fill;
			view.Control.Visible = false;
			viewPanel.Controls.Add(view.Control);
		}

		public IEnumerable<TKey> Keys
		{
			get { return views.Keys; }
		}

		public ViewItem GetView(TKey key)
		{
			ViewItem view;
			return views.TryGetValue(key, out view) ? view : null;
		}

		/// <summary>
		/// The key of the view shown; setting it shows that view and hides the others.
		/// </summary>
		public TKey SelectedView
		{
			get { return selectedView; }
			set
			{
				if (hasSelection && EqualityComparer<TKey>.Default.Equals(selectedView, value))
				{
					return;
				}
				selectedView = value;
				hasSelection = true;
				ViewItem shown = GetView(value);
				foreach (ViewItem view in views.Values)
				{
					if (!ReferenceEquals(view, shown))
					{
						view.Control.Visible = false;
					}
				}
				titleLabel.Text = shown != null ? shown.Title : string.Empty;
				if (shown != null)
				{
					shown.Control.Visible = true;
					shown.Control.BringToFront();
				}
			}
		}

		public ViewItem SelectedViewItem
		{
			get { return hasSelection ? GetView(selectedView) : null; }
		}
	}
}
