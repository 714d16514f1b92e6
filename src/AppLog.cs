namespace PowerShellRunner
{
    using System;
    using log4net;

    /// <summary>
    /// Logger Utility.
    /// </summary>
    internal static class AppLog
    {
        /// <summary>
        /// Instance Variable.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger("lorleRa");

        /// <summary>
        /// Writes the error.
        /// </summary>
        /// <param name="message">The error message.</param>
        internal static void LogError(object message)
        {
            // The log4net configuration is never loaded in this class; output depends on the host
            // having configured log4net before these calls.
            Log.Error(message);
        }

        /// <summary>
        /// Writes the error message.
        /// </summary>
        /// <param name="message">The error message.</param>
        /// <param name="writeToConsole">Determines whether to write to console.</param>
        internal static void LogError(object message, bool writeToConsole)
        {
            Log.Error(message);
            if (writeToConsole)
            {
                Console.WriteLine(message);
            }
        }

        /// <summary>
        /// Logs the debug message.
        /// </summary>
        /// <param name="message">The debug message.</param>
        internal static void LogDebug(object message)
        {
            Log.Debug(message);
        }

        /// <summary>
        /// Logs the debug message.
        /// </summary>
        /// <param name="message">The debug message.</param>
        /// <param name="writeToConsole">Determines whether to write to console.</param>
        internal static void LogDebug(object message, bool writeToConsole)
        {
            Log.Debug(message);
            if (writeToConsole)
            {
                Console.WriteLine(message);
            }
        }

        /// <summary>
        /// Writes the information.
        /// </summary>
        /// <param name="message">The information.</param>
        internal static void LogInfo(object message)
        {
            Log.Info(message);
        }

        /// <summary>
        /// Writes the information.
        /// </summary>
        /// <param name="message">The information.</param>
        /// <param name="writeToConsole">Determines whether to write to console.</param>
        internal static void LogInfo(object message, bool writeToConsole)
        {
            Log.Info(message);
            if (writeToConsole)
            {
                Console.WriteLine(message);
            }
        }

        /// <summary>
        /// Logs the warning information.
        /// </summary>
        /// <param name="message">The warning information.</param>
        internal static void LogWarning(object message)
        {
            Log.Warn(message);
        }

        /// <summary>
        /// Stop all the logging.
        /// </summary>
        internal static void ShutdownLog()
        {
            try
            {
                // Flushes and closes all appenders; any logging after this call is dropped.
                LogManager.Shutdown();
            }
            catch (Exception exception)
            {
                // Logs through the logger that was just shut down, so this message may never be
                // written.
                Log.Debug(exception);
            }
        }
    }
}
