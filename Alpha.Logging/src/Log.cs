namespace Alpha.Logging
{
    using System;
    using System.Diagnostics;
    using System.Runtime.CompilerServices;
    using Serilog;

    /// <summary>
    /// A wrapper class for contextual logging.
    /// </summary>
    public sealed class Log
    {
        /// <summary>
        /// Write a verbose log to the log file.
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="callerName">Optional caller, omited caller is used.</param>
        public static void Verbose(string message, [CallerMemberName] string callerName = "")
        {
            // Frame 1 is the method that called this wrapper, so the tag names the caller's type
            // rather than Log; the result looks like "Namespace.Type.<Member>|". A null method
            // leaves the type part empty.
            var caller = new StackFrame(1).GetMethod()?.DeclaringType + ".<" + callerName + ">|";
            // The tag is attached as the CallerContext property that the file output template
            // prints before the message.
            Serilog.Log.ForContext("CallerContext", caller).Verbose(message);
        }

        /// <summary>
        /// Write a debug log to the log file.
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="callerName">Optional caller, omited caller is used.</param>
        public static void Debug(string message, [CallerMemberName] string callerName = "")
        {
            // Skipping one frame relies on this method not being inlined into its caller; if it
            // were, the frame would point one level higher.
            var caller = new StackFrame(1).GetMethod()?.DeclaringType + ".<" + callerName + ">|";
            Serilog.Log.ForContext("CallerContext", caller).Debug(message);
        }

        /// <summary>
        /// Write a information log to the log file.
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="callerName">Optional caller, omited caller is used.</param>
        public static void Information(string message, [CallerMemberName] string callerName = "")
        {
            var caller = new StackFrame(1).GetMethod()?.DeclaringType + ".<" + callerName + ">|";
            Serilog.Log.ForContext("CallerContext", caller).Information(message);
        }

        /// <summary>
        /// Write a warning log to the log file.
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="callerName">Optional caller, omited caller is used.</param>
        public static void Warning(string message, [CallerMemberName] string callerName = "")
        {
            var caller = new StackFrame(1).GetMethod()?.DeclaringType + ".<" + callerName + ">|";
            Serilog.Log.ForContext("CallerContext", caller).Warning(message);
        }

        /// <summary>
        /// Write a error log to the log file.
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="callerName">Optional caller, omited caller is used.</param>
        public static void Error(string message, [CallerMemberName] string callerName = "")
        {
            var caller = new StackFrame(1).GetMethod()?.DeclaringType + ".<" + callerName + ">|";
            Serilog.Log.ForContext("CallerContext", caller).Error(message);
        }

        /// <summary>
        /// Write an error log to the log file.
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="exception">The exception to write to the log.</param>
        /// <param name="callerName">Optional caller, omited caller is used.</param>
        public static void Error(string message, Exception exception, [CallerMemberName] string callerName = "")
        {
            var caller = new StackFrame(1).GetMethod()?.DeclaringType + ".<" + callerName + ">|";
            // The exception is passed separately so the template's Exception token prints its full
            // text after the message.
            Serilog.Log.ForContext("CallerContext", caller).Error(exception, message);
        }

        /// <summary>
        /// Write a fatal log to the log file.
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="callerName">Optional caller, omited caller is used.</param>
        public static void Fatal(string message, [CallerMemberName] string callerName = "")
        {
            var caller = new StackFrame(1).GetMethod()?.DeclaringType + ".<" + callerName + ">|";
            Serilog.Log.ForContext("CallerContext", caller).Fatal(message);
        }

        /// <summary>
        /// Write a fatal log to the log file.
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="exception">The exception to write to the log.</param>
        /// <param name="callerName">Optional caller, omited caller is used.</param>
        public static void Fatal(string message, Exception exception, [CallerMemberName] string callerName = "")
        {
            var caller = new StackFrame(1).GetMethod()?.DeclaringType + ".<" + callerName + ">|";
            Serilog.Log.ForContext("CallerContext", caller).Fatal(exception, message);
        }
    }
}
