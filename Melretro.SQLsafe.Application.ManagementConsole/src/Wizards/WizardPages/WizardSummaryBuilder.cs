using System.Text;

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages
{
	/// <summary>
	/// Builds the HTML document of a policy summary: section and sub-section headers, property
	/// and value lines, further values under the last property, and vertical space. Each line
	/// ends in a line break (and holds no other), so MessageDialog.ToPlainText gives one line per
	/// line.
	/// </summary>
	public class WizardSummaryBuilder
	{
		private readonly StringBuilder body = new StringBuilder();

		public void AddSectionHeader(string text)
		{
			body.AppendFormat("<p><b>{0}</b></p>", Encode(text));
		}

		public void AddSubSectionHeader(string text)
		{
			body.AppendFormat("<p><i>{0}</i></p>", Encode(text));
		}

		public void AddPropertyAndValue(string property, string value)
		{
			body.AppendFormat("<b>{0}</b>&nbsp;{1}<br>", Encode(property), Encode(value));
		}

		/// <summary>A further value of the property above it, indented under its value.</summary>
		public void AddValue(string value)
		{
			body.AppendFormat("&nbsp;&nbsp;&nbsp;&nbsp;{0}<br>", Encode(value));
		}

		public void AddSpace(int pixels)
		{
			body.AppendFormat("<p style=\"margin-top:{0}px\"></p>", pixels);
		}

		public string GetHtmlDocumentText()
		{
			return "<html><head><title>Summary</title></head><body style=\"font-family: Tahoma; font-size: 8pt\">" + body + "</body></html>";
		}

		private static string Encode(string text)
		{
			return (text ?? string.Empty).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
		}
	}
}
