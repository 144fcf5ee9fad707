using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	/// <summary>
	/// Builds the HTML text of a message shown by <see cref="MessageDialog"/>.
	/// </summary>
	public abstract class HtmlMessageFormatter
	{
		private static readonly Font defaultFont = new Font("Tahoma", 8.25F);

		public static Font DefaultFont
		{
			get { return defaultFont; }
		}

		public abstract string GetHtmlDocument();
	}

	/// <summary>
	/// A title followed by a bulleted list of the items' texts.
	/// </summary>
	public class ListHtmlMessageFormatter<T> : HtmlMessageFormatter
	{
		private readonly string title;
		private readonly IList<T> items;

		public ListHtmlMessageFormatter(string title, IList<T> items)
		{
			this.title = title ?? string.Empty;
			this.items = items ?? new List<T>();
		}

		public override string GetHtmlDocument()
		{
			var writer = new StringWriter();
			writer.WriteLine("<html><body style=\"font-size: {0}pt; font-family: {1};\">", DefaultFont.SizeInPoints, DefaultFont.FontFamily.Name);
			writer.WriteLine("<b>{0}</b><ul>", WebUtility.HtmlEncode(title));
			foreach (T item in items)
			{
				writer.WriteLine("<li>{0}</li>", WebUtility.HtmlEncode(item == null ? string.Empty : item.ToString()));
			}
			writer.WriteLine("</ul></body></html>");
			return writer.ToString();
		}
	}
}
