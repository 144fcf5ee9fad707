// Stand-in for the log4net.Ext.EventID sample extension, which is not published on NuGet.
// Hands out IEventIDLog wrappers around the loggers of the default log4net repository.
using System.Reflection;
using log4net.Core;

namespace log4net.Ext.EventID
{
	/// <summary>Counterpart of <see cref="LogManager"/> that returns <see cref="IEventIDLog"/> loggers.</summary>
	public sealed class EventIDLogManager
	{
		/// <summary>One wrapper per logger, created on first use.</summary>
		private static readonly WrapperMap s_wrapperMap = new WrapperMap(new WrapperCreationHandler(WrapperCreationHandler));

		private EventIDLogManager()
		{
		}

		/// <summary>Returns the named logger of the calling assembly's repository, creating it if needed.</summary>
		public static IEventIDLog GetLogger(string name)
		{
			return WrapLogger(LoggerManager.GetLogger(Assembly.GetCallingAssembly(), name));
		}

		/// <summary>Returns the named logger of the given repository, creating it if needed.</summary>
		public static IEventIDLog GetLogger(string repository, string name)
		{
			return WrapLogger(LoggerManager.GetLogger(repository, name));
		}

		private static IEventIDLog WrapLogger(ILogger logger)
		{
			return (IEventIDLog)s_wrapperMap.GetWrapper(logger);
		}

		private static ILoggerWrapper WrapperCreationHandler(ILogger logger)
		{
			return new EventIDLogImpl(logger);
		}
	}
}
