// Stand-in for the log4net.Ext.EventID sample extension, which is not published on NuGet.
// Written from the calls Shared's Logger makes: Info/Warn/Error/Fatal with an event id and an event log category.
using System;
using log4net;

namespace log4net.Ext.EventID
{
	/// <summary>
	/// An <see cref="ILog"/> whose Info, Warn, Error and Fatal calls also carry an event id and a category,
	/// which the <see cref="log4net.Appender.EventLogAppender"/> writes to the Windows event log.
	/// </summary>
	public interface IEventIDLog : ILog
	{
		void Info(int eventId, short category, object message);
		void Info(int eventId, short category, object message, Exception t);

		void Warn(int eventId, short category, object message);
		void Warn(int eventId, short category, object message, Exception t);

		void Error(int eventId, short category, object message);
		void Error(int eventId, short category, object message, Exception t);

		void Fatal(int eventId, short category, object message);
		void Fatal(int eventId, short category, object message, Exception t);
	}
}
