namespace DalnoVan.Logging
{
    using System;
    using System.Diagnostics;

    /// <summary>
    /// Writes log entries to <see cref="System.Diagnostics.Trace"/>
    /// </summary>
    public static class LoggerService
    {
        #region Methods
        /// <summary>
        /// Logs an information message.
        /// </summary>
        /// <param name="message">The message</param>
        public static void LogInformation(string message)
        {
            Trace.TraceInformation(message);
        }

        /// <summary>
        /// Logs an error with the exception that caused it.
        /// </summary>
        /// <param name="message">The message</param>
        /// <param name="exception">The exception</param>
        public static void LogError(string message, Exception exception)
        {
            // Concatenation calls the exception's ToString, which includes its type, message and
            // stack trace. A null exception leaves only the message followed by ": ".
            Trace.TraceError(message + ": " + exception);
        }
        #endregion
    }
}
