/*
 * Maps each level-named shorthand onto one of ILogger's two Log overloads, passing the exception
 * through where one is given.
 */
using System;

namespace Downloader.Logging
{
    /// <summary>
    /// Shorthands for ILogger.Log at each level.
    /// </summary>
    public static class LoggerExtensions
    {
        public static void Trace(this ILogger logger, string message) => logger.Log(LogLevel.Trace, message);
        /// <summary>
        /// The exception's Message becomes the entry text, so a null exception throws
        /// NullReferenceException here.
        /// </summary>
        public static void Trace(this ILogger logger, Exception exception) => logger.Log(LogLevel.Trace, exception.Message, exception);

        public static void Debug(this ILogger logger, string message) => logger.Log(LogLevel.Debug, message);
        public static void Debug(this ILogger logger, string message, Exception exception) => logger.Log(LogLevel.Debug, message, exception);

        /// <summary>
        /// Info has no exception overload; an Info entry with an exception must call Log directly.
        /// </summary>
        public static void Info(this ILogger logger, string message) => logger.Log(LogLevel.Info, message);

        public static void Warning(this ILogger logger, string message) => logger.Log(LogLevel.Warning, message);
        public static void Warning(this ILogger logger, string message, Exception exception) => logger.Log(LogLevel.Warning, message, exception);

        public static void Error(this ILogger logger, string message) => logger.Log(LogLevel.Error, message);
        public static void Error(this ILogger logger, string message, Exception exception) => logger.Log(LogLevel.Error, message, exception);
        /// <summary>
        /// As with Trace, the message is taken from the exception, which therefore must not be
        /// null.
        /// </summary>
        public static void Error(this ILogger logger, Exception exception) => logger.Log(LogLevel.Error, exception.Message, exception);

        public static void Critical(this ILogger logger, string message) => logger.Log(LogLevel.Critical, message);
        public static void Critical(this ILogger logger, string message, Exception exception) => logger.Log(LogLevel.Critical, message, exception);
    }
}
