/*
 * Small static helpers: raising events, collecting an exception's messages through its inner
 * chain, and reading and writing values under HKEY_LOCAL_MACHINE. The registry helpers log
 * failures instead of throwing them.
 */
using System;
using System.Text;

using Microsoft.Win32;

using Melretro.SQLsafe.Shared;
namespace Melretro.SQLsafe.Application.ManagementCommands
{
    static public class EventHelper
    {
        /// <summary>
        /// Extension method that calls all subscribers in one invocation once the check below
        /// passes. A null handler, meaning no subscribers, does nothing.
        /// </summary>
        public static void Raise<T>(this EventHandler<T> handler, object sender, T eventArgs) where T: EventArgs
        {
            if (handler != null)
            {
                // Do not raise the event when any handler has no target
                foreach (Delegate handlerDelegate in handler.GetInvocationList())
                {
                    if (handlerDelegate.Target == null)
                    {
                        // Target is null for static methods, so a single static subscriber
                        // suppresses the event for every subscriber.
                        return;
                    }
                }

                handler(sender, eventArgs);
            }
        }

        /// <summary>
        /// Not an extension and without the target check: every subscriber is called whenever any
        /// exist.
        /// </summary>
        public static void Raise(EventHandler handler, object sender, EventArgs eventArgs)
        {
            if (handler != null)
            {
                handler(sender, eventArgs);
            }
        }
    }

    static public class ExceptionHelper
    {
        /// <summary>
        /// Recurses down InnerException and follows each message with a blank line. An outer "A"
        /// with inner "B" gives "A\r\n\r\nB\r\n\r\n"; null gives an empty string.
        /// </summary>
        public static string GetAllMessages(this Exception e)
        {
            if (e == null)
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder();
            sb.Append(e.Message);
            sb.Append("\r\n\r\n");
            if (e.InnerException != null)
            {
                sb.Append(GetAllMessages(e.InnerException));
            }

            return sb.ToString();
        }
    }

    static public class RegistryHelper
    {
        /// <summary>
        /// Returns default(T) when the key is missing. A missing value reaches the cast as null,
        /// and any exception, such as a stored value of another type, is logged and also gives
        /// default(T).
        /// </summary>
        public static T GetValue<T>(string path, string key)
        {
            try
            {
                using (RegistryKey regkey = Registry.LocalMachine.OpenSubKey(path))
                {
                    if (regkey != null)
                    {
                        return (T)regkey.GetValue(key, null);
                    }
                    else
                    {
                        return default(T);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ExceptionHelper.GetAllMessages(ex), ex);
                return default(T);
            }
        }

        /// <summary>
        /// Opens the key for writing and creates it when it does not exist. Failures are logged,
        /// not thrown, so callers cannot tell that a write failed.
        /// </summary>
        public static void SetValue(string path, string key, object value)
        {
            try
            {
                using (RegistryKey regkey = Registry.LocalMachine.OpenSubKey(path, true))
                {
                    if (regkey == null)
                    {
                        using (RegistryKey newregkey = Registry.LocalMachine.CreateSubKey(path))
                        {
                            newregkey.SetValue(key, value);
                        }
                    }
                    else
                    {
                        regkey.SetValue(key, value);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ExceptionHelper.GetAllMessages(ex), ex);
            }
        }
    }
}
