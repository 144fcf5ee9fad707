/*
 * Shows messages through the standard MessageBox. Every Show overload lands in the five-argument
 * one, which strips markup with ToPlainText, maps the console's message type to an icon and passes
 * the owner only when one is given. The formatter overload turns the formatter's HTML document
 * into text the same way.
 */
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	public enum MessageBoxType
	{
		Error,
		Information,
		Question
	}

	/// <summary>
	/// The console's message box. Messages may carry simple HTML markup (&lt;br&gt;, &lt;b&gt;);
	/// line breaks become new lines and the other tags are dropped.
	/// </summary>
	public static class MessageDialog
	{
		public static DialogResult Show(string text, string caption)
		{
			return Show(null, text, caption, MessageBoxType.Information, MessageBoxButtons.OK);
		}

		public static DialogResult Show(IWin32Window owner, string text, string caption)
		{
			return Show(owner, text, caption, MessageBoxType.Information, MessageBoxButtons.OK);
		}

		public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxType type)
		{
			return Show(owner, text, caption, type, MessageBoxButtons.OK);
		}

		public static DialogResult Show(string text, string caption, MessageBoxType type, MessageBoxButtons buttons)
		{
			return Show(null, text, caption, type, buttons);
		}

		public static DialogResult Show(IWin32Window owner, HtmlMessageFormatter formatter, string caption, MessageBoxType type)
		{
			return Show(owner, formatter.GetHtmlDocument(), caption, type, MessageBoxButtons.OK);
		}

		public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxType type, MessageBoxButtons buttons)
		{
			string plain = ToPlainText(text);
			MessageBoxIcon icon = GetIcon(type);
			return owner == null
				? MessageBox.Show(plain, caption, buttons, icon)
				: MessageBox.Show(owner, plain, caption, buttons, icon);
		}

		/// <summary>
		/// Turns the markup of a message into plain text.
		/// </summary>
		public static string ToPlainText(string text)
		{
			if (string.IsNullOrEmpty(text))
			{
				return string.Empty;
			}
			// Title contents are removed first, across lines, so a page title does not end up in
			// the text.
			string plain = Regex.Replace(text, @"<title>.*?</title>", string.Empty, RegexOptions.IgnoreCase | RegexOptions.Singleline);
			// Line-ending tags become new lines before the remaining tags are removed.
			plain = Regex.Replace(plain, @"<br\s*/?>|</p>|</li>|</tr>", "\n", RegexOptions.IgnoreCase);
			plain = Regex.Replace(plain, @"<[^>]*>", string.Empty);
			// &amp; is decoded last, so "&amp;lt;" yields "&lt;" rather than "<".
			plain = plain.Replace("&nbsp;", " ").Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&amp;", "&");
			// Runs of two or more line breaks with blanks between them shrink to one empty line,
			// so "a\n \n\nb" becomes "a\n\nb"; single breaks stay.
			return Regex.Replace(plain.Trim(), @"[ \t]*\n[ \t\n]*\n", "\n\n");
		}

		private static MessageBoxIcon GetIcon(MessageBoxType type)
		{
			switch (type)
			{
				case MessageBoxType.Error:
					return MessageBoxIcon.Error;
				case MessageBoxType.Question:
					return MessageBoxIcon.Question;
				// Information covers any other type.
				default:
					return MessageBoxIcon.Information;
			}
		}
	}
}
