using System;
using Melretro.SQLsafe.Shared;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
    /// <summary>
    /// Base for command models, giving them shared static logging helpers.
    /// </summary>
    public class CommandModel
    {
        static CommandModel()
        {
        }

        #region information logging methods
        /// <summary>
        /// Logs the message provided at Information priority.
        /// </summary>
        /// <param name="message">The message to be logged.</param>
        protected static void LogInfo(string message)
        {
            Logger.Info(message);
        }


        /// <summary>
        /// Logs the exception provided at Information priority.
        /// </summary>
        /// <param name="exception">The exception to be logged.</param>
        protected static void LogInfo(Exception exception)
        {
            Logger.Info(exception);
        }


        #endregion information logging methods


        #region debug logging methods


        /// <summary>
        /// Logs the message provided at Debug priority.
        /// </summary>
        /// <param name="message">The message to be logged.</param>
        protected static void LogDebug(string message)
        {
            Logger.Debug(message);
        }


        /// <summary>
        /// Logs the exception provided at Debug priority.
        /// </summary>
        /// <param name="exception">The exception to be logged.</param>
        protected static void LogDebug(Exception exception)
        {
            Logger.Debug(exception);
        }

        #endregion debug logging methods


        #region error logging methods


        /// <summary>
        /// Logs the message provided at Error priority.
        /// </summary>
        /// <param name="message">The message to be logged.</param>
        protected static void LogError(string message)
        {
            Logger.Error(message);
        }


        /// <summary>
        /// Logs the exception provided at Error priority.
        /// </summary>
        /// <param name="exception">The exception to be logged.</param>
        protected static void LogError(Exception exception)
        {
            Logger.Error(exception);
        }
        #endregion error logging methods
    }
    
}
