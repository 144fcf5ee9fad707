/*
 * Keeps a tile's values as strings keyed by property and repaints after every SetData or IsPrimary
 * change. OnPaint draws a coloured title band that sums up the database's health, a border, then
 * one line per value. Values never set show as empty text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Melretro.SQLsafe.UI.Controls
{
	/// <summary>
	/// The values a log shipping database tile shows. IsActive, IsUp and DbCanConnect take
	/// "True"/"False".
	/// </summary>
	public enum LogShippingDatabaseViewProperty
	{
		Name,
		Instance,
		State,
		TimeOfLastOperation,
		OperationStatus,
		RestoreDelta,
		IsActive,
		Threshold,
		Schedule,
		IsUp,
		DbCanConnect
	}

	/// <summary>
	/// A tile with the status of one database of a log shipping policy: the primary (its log
	/// backups) or a secondary (its restores and how far it is behind).
	/// </summary>
	public class LogShippingPoliciesStatusDatabaseView : Control
	{
		/// <summary>
		/// Unset keys read as empty through GetData, so painting never needs a key to exist.
		/// </summary>
		private readonly Dictionary<LogShippingDatabaseViewProperty, string> data = new Dictionary<LogShippingDatabaseViewProperty, string>();
		private bool isPrimary;

		public LogShippingPoliciesStatusDatabaseView()
		{
			SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
			BackColor = Color.White;
			Size = new Size(390, 144);
		}

		/// <summary>Primary tiles show the backup; secondary tiles the restore and its delay.</summary>
		[DefaultValue(false)]
		public bool IsPrimary
		{
			get { return isPrimary; }
			set
			{
				isPrimary = value;
				Invalidate();
			}
		}

		public void SetData(LogShippingDatabaseViewProperty property, string value)
		{
			// Null is stored as empty, and a later value for the same property replaces the
			// earlier one.
			data[property] = value ?? string.Empty;
			Invalidate();
		}

		public string GetData(LogShippingDatabaseViewProperty property)
		{
			string value;
			return data.TryGetValue(property, out value) ? value : string.Empty;
		}

		private bool IsTrue(LogShippingDatabaseViewProperty property)
		{
			bool value;
			// bool.TryParse ignores case, so "True" and "true" both count. Empty or any other text
			// counts as false.
			return bool.TryParse(GetData(property), out value) && value;
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			Graphics g = e.Graphics;
			bool up = IsTrue(LogShippingDatabaseViewProperty.IsUp) && IsTrue(LogShippingDatabaseViewProperty.DbCanConnect);
			// Checks run in order: no connection gives red whatever else holds, then inactive
			// gives grey, then up gives blue, else orange. For example, DbCanConnect "True",
			// IsActive "True" and IsUp "False" give orange.
			Color band = !IsTrue(LogShippingDatabaseViewProperty.DbCanConnect) ? Color.Firebrick
				: !IsTrue(LogShippingDatabaseViewProperty.IsActive) ? Color.Gray
				: up ? Color.FromArgb(66, 96, 140) : Color.DarkOrange;
			using (var brush = new SolidBrush(band))
			{
				g.FillRectangle(brush, 0, 0, ClientSize.Width, 22);
			}
			// Width and height minus 1 keep the right and bottom border lines inside the client
			// area.
			g.DrawRectangle(Pens.DarkGray, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
			using (var bold = new Font(Font, FontStyle.Bold))
			{
				string title = (isPrimary ? "Primary: " : "Secondary: ") + GetData(LogShippingDatabaseViewProperty.Name);
				TextRenderer.DrawText(g, title, bold, new Rectangle(6, 0, ClientSize.Width - 12, 22), Color.White, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
			}
			var lines = new List<string>
			{
				"Instance: " + GetData(LogShippingDatabaseViewProperty.Instance),
				"State: " + GetData(LogShippingDatabaseViewProperty.State),
				(isPrimary ? "Last backup: " : "Last restore: ") + GetData(LogShippingDatabaseViewProperty.TimeOfLastOperation),
				"Status: " + GetData(LogShippingDatabaseViewProperty.OperationStatus),
				"Schedule: " + GetData(LogShippingDatabaseViewProperty.Schedule),
				"Threshold: " + GetData(LogShippingDatabaseViewProperty.Threshold)
			};
			// Only secondary tiles get the seventh line, the restore delay.
			if (!isPrimary)
			{
				lines.Add("Restore delay: " + GetData(LogShippingDatabaseViewProperty.RestoreDelta));
			}
			// Lines start just below the 22-pixel band and step by the font height plus 1. With a
			// 13-pixel font, seven lines start at 26 and the last at 110.
			int y = 26;
			foreach (string line in lines)
			{
				TextRenderer.DrawText(g, line, Font, new Rectangle(6, y, ClientSize.Width - 12, Font.Height), ForeColor, TextFormatFlags.EndEllipsis);
				y += Font.Height + 1;
			}
		}
	}
}
