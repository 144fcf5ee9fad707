using System.Text;

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages
{
	/// <summary>
	/// Builds the HTML document of a policy summary: section and sub-section headers, property
	/// and value lines, further values under the last property, and vertical space. Each line
	/// ends in a line break, so MessageDialog.ToPlainText gives one line per line.
	/// </summary>
	public class WizardSummaryBuilder
	{
		private readonly StringBuilder body = new StringBuilder();

		public void AddSectionHeader(string text)
		{
			body.AppendFormat("<p class=\"section\"><b>{0}</b></p>\n", Encode(text));
		}

		public void AddSubSectionHeader(string text)
		{
			body.AppendFormat("<p class=\"subsection\"><i>{0}</i></p>\n", Encode(text));
		}

		public void AddPropertyAndValue(string property, string value)
		{
			body.AppendFormat("<span class=\"property\">{0}</span>&nbsp;{1}<br>\n", Encode(property), Encode(value));
		}

		/// <summary>A further value of the property above it, indented under its value.</summary>
		public void AddValue(string value)
		{
			body.AppendFormat("<span class=\"property\"></span>&nbsp;&nbsp;&nbsp;&nbsp;{0}<br>\n", Encode(value));
		}

		public void AddSpace(int pixels)
		{
			body.AppendFormat("<p style=\"margin-top:{0}px\"></p>\n", pixels);
		}

		public string GetHtmlDocumentText()
		{
			return "<html><head><title>Summary</title><style>body { font-family: Tahoma; font-size: 8pt } "
				+ ".property { display: inline-block; width: 200px; font-weight: bold }</style></head><body>\n"
				+ body + "</body></html>";
		}

		private static string Encode(string text)
		{
			return (text ?? string.Empty).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
		}
	}
}
