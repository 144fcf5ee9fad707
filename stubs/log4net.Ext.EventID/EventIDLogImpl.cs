// Stand-in for the log4net.Ext.EventID sample extension, which is not published on NuGet.
// Each event carries the properties "EventID" and "Category", the names log4net's EventLogAppender reads.
using System;
using log4net.Core;

namespace log4net.Ext.EventID
{
	/// <summary>Implements <see cref="IEventIDLog"/> on top of log4net's <see cref="LogImpl"/>.</summary>
	public class EventIDLogImpl : LogImpl, IEventIDLog
	{
		/// <summary>The type of this wrapper, so log4net skips its frames when it looks up the caller location.</summary>
		private static readonly Type ThisDeclaringType = typeof(EventIDLogImpl);

		public EventIDLogImpl(ILogger logger) : base(logger)
		{
		}

		public void Info(int eventId, short category, object message)
		{
			Info(eventId, category, message, null);
		}

		public void Info(int eventId, short category, object message, Exception t)
		{
			Log(Level.Info, eventId, category, message, t);
		}

		public void Warn(int eventId, short category, object message)
		{
			Warn(eventId, category, message, null);
		}

		public void Warn(int eventId, short category, object message, Exception t)
		{
			Log(Level.Warn, eventId, category, message, t);
		}

		public void Error(int eventId, short category, object message)
		{
			Error(eventId, category, message, null);
		}

		public void Error(int eventId, short category, object message, Exception t)
		{
			Log(Level.Error, eventId, category, message, t);
		}

		public void Fatal(int eventId, short category, object message)
		{
			Fatal(eventId, category, message, null);
		}

		public void Fatal(int eventId, short category, object message, Exception t)
		{
			Log(Level.Fatal, eventId, category, message, t);
		}

		private void Log(Level level, int eventId, short category, object message, Exception t)
		{
			if (!Logger.IsEnabledFor(level))
				return;

			LoggingEvent loggingEvent = new LoggingEvent(ThisDeclaringType, Logger.Repository, Logger.Name, level, message, t);
			loggingEvent.Properties["EventID"] = eventId;
			loggingEvent.Properties["Category"] = category;
			Logger.Log(loggingEvent);
		}
	}
}
