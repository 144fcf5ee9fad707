using System;

using System.Drawing;
using System.IO;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	/// <summary>
	/// Function: DefaultHtmlMessageFormatter
	/// Description: Default HTML message formatter that takes text and creates the HTML
	/// </summary>
	internal class DefaultHtmlMessageFormatter : HtmlMessageFormatter
	{
		private string text;
		private string htmlDocument;
		private Font font;

		/// <summary>
		/// Initializes a new instance of the <see cref="DefaultHtmlMessageFormatter" /> class.
		/// </summary>
		public DefaultHtmlMessageFormatter()
			: this(string.Empty)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="DefaultHtmlMessageFormatter" /> class with the specified message text.
		/// </summary>
		/// <param name="text">The text to be shown in the message body.</param>
		public DefaultHtmlMessageFormatter( string text )
		{
			this.text = text;
			this.Font = HtmlMessageFormatter.DefaultFont;
		}

		/// <summary>
		/// Gets or sets the text.
		/// </summary>
		/// <value>The text.</value>
		public string Text
		{
			get
			{
				return this.text;
			}
			set
			{
				if( this.text != value )
				{
					this.htmlDocument = null;
				}

				// A null value still clears the cache when the old text was non-null, and the
				// stored text is then empty, so the page is rebuilt for empty text.
				this.text = value ?? string.Empty;
			}
		}
		/// <summary>
		/// Gets or sets the font.
		/// </summary>
		/// <value>The font.</value>
		public Font Font
		{
			get
			{
				return this.font;
			}
			set
			{
				// Font comparison uses Font's equality, so an equal but separate Font keeps the
				// cached page.
				if( ( this.font != value ) )
				{
					this.htmlDocument = null;
				}

				this.font = value ?? HtmlMessageFormatter.DefaultFont;
			}
		}

		/// <summary>
		/// Gets the HTML document to be displayed in the message view.
		/// </summary>
		/// <returns>
		/// The HTML of the message.
		/// </returns>
		public override string GetHtmlDocument()
		{
			// The cached page is rebuilt only when it is null; both setters clear it when their
			// value changes, so any new input that affects the output must also reset it.
			if( htmlDocument == null )
			{
				// construct the html doc
				StringWriter docWriter = new StringWriter();
				docWriter.WriteLine( "<html>" );

				docWriter.WriteLine( "\t<head>" );
				docWriter.WriteLine( "\t<title>Message</title>" );
				docWriter.WriteLine( "\t</head>" );

				// message
				docWriter.WriteLine( "\t<body style=\"font-size: {0}pt; font-family: {1};\">\n",
				                     font.SizeInPoints, font.FontFamily.Name );
				// Only "\n" becomes a break, so in "a\r\nb" the "\r" stays before the "<br />";
				// the text is written without HTML escaping.
				docWriter.WriteLine( text.Replace( "\n", "<br />" ) );

				docWriter.WriteLine( "\n\t</body>" );

				docWriter.WriteLine( "</html>" );
				docWriter.Flush();
				htmlDocument = docWriter.ToString();
			}
			return htmlDocument;
		}
	}
}
