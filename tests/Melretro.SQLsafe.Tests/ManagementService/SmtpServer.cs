using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Melretro.SQLsafe.Tests.ManagementService
{
	/// <summary>
	/// An SMTP server (Debian's python3-aiosmtpd) on a free local port, keeping each message it
	/// receives as a file in a maildir in its temporary folder. Disposing kills it.
	/// </summary>
	internal sealed class SmtpServer : ServiceProcess
	{
		public SmtpServer()
		{
			ProcessStartInfo start = new ProcessStartInfo("/usr/bin/python3", string.Format(
				"-m aiosmtpd -n -l 127.0.0.1:{0} -c aiosmtpd.handlers.Mailbox \"{1}\"", Port, Path.Combine(Folder, "mail")));
			try
			{
				Start(start, "The SMTP server", () => string.Empty);
			}
			catch
			{
				Dispose();
				throw;
			}
		}

		/// <summary>The messages received so far for the address (headers and body), oldest first.</summary>
		public string[] MessagesTo(string address)
		{
			string folder = Path.Combine(Folder, "mail", "new");
			if (!Directory.Exists(folder))
				return new string[0];
			return Directory.GetFiles(folder)
				.Select(f => new { Time = File.GetLastWriteTimeUtc(f), Text = File.ReadAllText(f) })
				.Where(m => m.Text.Contains("X-RcptTo: " + address))
				.OrderBy(m => m.Time)
				.Select(m => m.Text)
				.ToArray();
		}
	}
}
