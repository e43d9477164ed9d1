// Stand-in for the host server's logging framework (CALBEREL.Atlas.Log): not the host's code.
// Every log line goes to standard error.
using System;
using System.Runtime.CompilerServices;

namespace CALBEREL.Atlas
{
    /// <summary>
    /// Declares log levels and event types, and a logger that writes each message to standard error
    /// as a timestamp, a level word and the category given to its constructor. Every public
    /// overload funnels into one of three Write helpers. Delegate messages are invoked there, and
    /// if building the text throws, the exception's message is logged in its place. String messages
    /// are joined with the exception's ToString. The level, event type, tag, caller arguments and
    /// module name are accepted but never used in the written line.
    /// </summary>
    public enum ATLogLevel
    {
        LOW,
        VERBOSE,
        DEBUG,
        TRACE,
        INFO,
        BUSINESS,
        WARNING,
        ERROR,
        EXTENDED
    }

    public enum ATLogEventType
    {
        None = 0,
        General,
        Calls
    }
}

namespace CALBEREL.Atlas.Log
{
    /// <summary>
    /// The host's older logging interface.
    /// </summary>
    public interface IATLog
    {
        void ERROR(object a_message);
        void ERROR(Func<object> a_message);
        void TRACE(Func<object> a_message);
        void INFO(Func<object> a_message);
        void WARNING(Func<object> a_message);
    }

    /// <summary>
    /// The host's logging interface; each level has the same overloads.
    /// </summary>
    public interface IATLoggingEx : IATLog
    {
        void TRACE(Func<string> a_message, ATLogLevel level = ATLogLevel.TRACE, [CallerMemberName] string a_member = "", [CallerFilePath] string a_file = "", [CallerLineNumber] int a_line = 0);
        void TRACE(Func<object> a_message, ATLogLevel loglevel = ATLogLevel.TRACE, [CallerMemberName] string a_member = "", [CallerFilePath] string a_file = "", [CallerLineNumber] int a_line = 0);
        void TRACE(Func<string> a_message, ATLogEventType a_eventType, ATLogLevel level = ATLogLevel.TRACE, [CallerMemberName] string a_member = "", [CallerFilePath] string a_file = "", [CallerLineNumber] int a_line = 0);
        void TRACE(Func<string> a_message, string a_tag, [CallerMemberName] string a_member = "", [CallerFilePath] string a_file = "", [CallerLineNumber] int a_line = 0);
        void TRACE(string a_message, Exception a_exception = null, ATLogLevel loglevel = ATLogLevel.TRACE, [CallerMemberName] string a_member = "", [CallerFilePath] string a_file = "", [CallerLineNumber] int a_line = 0);
        void TRACE(Exception a_exception, string a_message = null, ATLogLevel loglevel = ATLogLevel.TRACE, [CallerMemberName] string a_member = "", [CallerFilePath] string a_file = "", [CallerLineNumber] int a_line = 0);

        void INFO(Func<string> a_message, ATLogLevel level = ATLogLevel.INFO, [CallerMemberName] string a_member = "", [CallerFilePath] string a_file = "", [CallerLineNumber] int a_line = 0);
        void INFO(Func<object> a_message, ATLogLevel loglevel = ATLogLevel.INFO, [CallerMemberName] string a_member = "", [CallerFilePath] string a_file = "", [CallerLineNumber] int a_line = 0);
        void INFO(Func<string> a_message, ATLogEventType a_eventType, ATLogLevel level = ATLogLevel.INFO, [CallerMemberName] string a_member = "", [CallerFilePath] string a_file = "", [CallerLineNumber] int a_line = 0);
        void INFO(Func<string> a_message, string a_tag, [CallerMemberName] string a_member = "", [CallerFilePath] string a_file = "", [CallerLineNumber] int a_line = 0);
        void INFO(string a_message, Exception a_exception = null, ATLogLevel loglevel = ATLogLevel.INFO, [CallerMemberName] string a_member = "", [CallerFilePath] string a_file = "", [CallerLineNumber] int a_line = 0);
        void INFO(Exception a_exception, string a_message = null, ATLogLevel loglevel = ATLogLevel.INFO, [CallerMemberName] string a_member = "", [CallerFilePath] string a_file = "", [CallerLineNumber] int a_line = 0);

        void WARNING(Func<string> a_message, ATLogLevel level = ATLogLevel.WARNING, [CallerMemberName] string a_member = "", [CallerFilePath] string a_file = "", [CallerLineNumber] int a_line = 0);
        void WARNING(Func<object> a_message, ATLogLevel loglevel = ATLogLevel.WARNING, [CallerMemberName] string a_member = "", [CallerFilePath] string a_file = "", [CallerLineNumber] int a_line = 0);
        void WARNING(Func<string> a_message, ATLogEventType a_eventType, ATLogLevel level = ATLogLevel.WARNING, [CallerMemberName] string a_member = "", [CallerFilePath] string a_file = "", [CallerLineNumber] int a_line = 0);
        void WARNING(Func<string> a_message, string a_tag, [CallerMemberName] string a_member = "", [CallerFilePath] string a_file = "", [CallerLineNumber] int a_line = 0);
        void WARNING(string a_message, Exception a_exception = null, ATLogLevel loglevel = ATLogLevel.WARNING, [CallerMemberName] string a_member = "", [CallerFilePath] string a_file = "", [CallerLineNumber] int a_line = 0);
        void WARNING(Exception a_exception, string a_message = null, ATLogLevel loglevel = ATLogLevel.WARNING, [CallerMemberName] string a_member = "", [CallerFilePath] string a_file = "", [CallerLineNumber] int a_line = 0);

        void ERROR(Func<string> a_message, ATLogLevel level = ATLogLevel.ERROR, [CallerMemberName] string a_member = "", [CallerFilePath] string a_file = "", [CallerLineNumber] int a_line = 0);
        void ERROR(Func<object> a_message, ATLogLevel loglevel = ATLogLevel.ERROR, [CallerMemberName] string a_member = "", [CallerFilePath] string a_file = "", [CallerLineNumber] int a_line = 0);
        void ERROR(Func<string> a_message, ATLogEventType a_eventType, ATLogLevel level = ATLogLevel.ERROR, [CallerMemberName] string a_member = "", [CallerFilePath] string a_file = "", [CallerLineNumber] int a_line = 0);
        void ERROR(Func<string> a_message, string a_tag, [CallerMemberName] string a_member = "", [CallerFilePath] string a_file = "", [CallerLineNumber] int a_line = 0);
        void ERROR(string a_message, Exception a_exception = null, ATLogLevel loglevel = ATLogLevel.ERROR, [CallerMemberName] string a_member = "", [CallerFilePath] string a_file = "", [CallerLineNumber] int a_line = 0);
        void ERROR(Exception a_exception, string a_message = null, ATLogLevel loglevel = ATLogLevel.ERROR, [CallerMemberName] string a_member = "", [CallerFilePath] string a_file = "", [CallerLineNumber] int a_line = 0);
    }

    /// <summary>
    /// Writes each line as "time level category: text" to standard error.
    /// </summary>
    public class ATLoggingEx : IATLoggingEx
    {
        private readonly string m_category;

        public ATLoggingEx(string a_module, string a_category)
        {
            m_category = a_category;
        }

        private void Write(string a_level, object a_text)
        {
            Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {a_level} {m_category}: {a_text}");
        }

        private void Write(string a_level, Func<object> a_message)
        {
            object text;
            try
            {
                text = a_message?.Invoke();
            }
            catch (Exception ex)
            {
                text = "(log text failed: " + ex.Message + ")";
            }
            Write(a_level, text);
        }

        private void Write(string a_level, string a_message, Exception a_exception)
        {
            Write(a_level, a_exception == null ? a_message : (a_message == null ? a_exception.ToString() : a_message + " " + a_exception));
        }

        public void ERROR(object a_message) { Write("ERROR", a_message); }
        public void ERROR(Func<object> a_message) { Write("ERROR", a_message); }
        public void TRACE(Func<object> a_message) { Write("TRACE", a_message); }
        public void INFO(Func<object> a_message) { Write("INFO", a_message); }
        public void WARNING(Func<object> a_message) { Write("WARNING", a_message); }

        public void TRACE(Func<string> a_message, ATLogLevel level = ATLogLevel.TRACE, string a_member = "", string a_file = "", int a_line = 0) { Write("TRACE", a_message); }
        public void TRACE(Func<object> a_message, ATLogLevel loglevel = ATLogLevel.TRACE, string a_member = "", string a_file = "", int a_line = 0) { Write("TRACE", a_message); }
        public void TRACE(Func<string> a_message, ATLogEventType a_eventType, ATLogLevel level = ATLogLevel.TRACE, string a_member = "", string a_file = "", int a_line = 0) { Write("TRACE", a_message); }
        public void TRACE(Func<string> a_message, string a_tag, string a_member = "", string a_file = "", int a_line = 0) { Write("TRACE", a_message); }
        public void TRACE(string a_message, Exception a_exception = null, ATLogLevel loglevel = ATLogLevel.TRACE, string a_member = "", string a_file = "", int a_line = 0) { Write("TRACE", a_message, a_exception); }
        public void TRACE(Exception a_exception, string a_message = null, ATLogLevel loglevel = ATLogLevel.TRACE, string a_member = "", string a_file = "", int a_line = 0) { Write("TRACE", a_message, a_exception); }

        public void INFO(Func<string> a_message, ATLogLevel level = ATLogLevel.INFO, string a_member = "", string a_file = "", int a_line = 0) { Write("INFO", a_message); }
        public void INFO(Func<object> a_message, ATLogLevel loglevel = ATLogLevel.INFO, string a_member = "", string a_file = "", int a_line = 0) { Write("INFO", a_message); }
        public void INFO(Func<string> a_message, ATLogEventType a_eventType, ATLogLevel level = ATLogLevel.INFO, string a_member = "", string a_file = "", int a_line = 0) { Write("INFO", a_message); }
        public void INFO(Func<string> a_message, string a_tag, string a_member = "", string a_file = "", int a_line = 0) { Write("INFO", a_message); }
        public void INFO(string a_message, Exception a_exception = null, ATLogLevel loglevel = ATLogLevel.INFO, string a_member = "", string a_file = "", int a_line = 0) { Write("INFO", a_message, a_exception); }
        public void INFO(Exception a_exception, string a_message = null, ATLogLevel loglevel = ATLogLevel.INFO, string a_member = "", string a_file = "", int a_line = 0) { Write("INFO", a_message, a_exception); }

        public void WARNING(Func<string> a_message, ATLogLevel level = ATLogLevel.WARNING, string a_member = "", string a_file = "", int a_line = 0) { Write("WARNING", a_message); }
        public void WARNING(Func<object> a_message, ATLogLevel loglevel = ATLogLevel.WARNING, string a_member = "", string a_file = "", int a_line = 0) { Write("WARNING", a_message); }
        public void WARNING(Func<string> a_message, ATLogEventType a_eventType, ATLogLevel level = ATLogLevel.WARNING, string a_member = "", string a_file = "", int a_line = 0) { Write("WARNING", a_message); }
        public void WARNING(Func<string> a_message, string a_tag, string a_member = "", string a_file = "", int a_line = 0) { Write("WARNING", a_message); }
        public void WARNING(string a_message, Exception a_exception = null, ATLogLevel loglevel = ATLogLevel.WARNING, string a_member = "", string a_file = "", int a_line = 0) { Write("WARNING", a_message, a_exception); }
        public void WARNING(Exception a_exception, string a_message = null, ATLogLevel loglevel = ATLogLevel.WARNING, string a_member = "", string a_file = "", int a_line = 0) { Write("WARNING", a_message, a_exception); }

        public void ERROR(Func<string> a_message, ATLogLevel level = ATLogLevel.ERROR, string a_member = "", string a_file = "", int a_line = 0) { Write("ERROR", a_message); }
        public void ERROR(Func<object> a_message, ATLogLevel loglevel = ATLogLevel.ERROR, string a_member = "", string a_file = "", int a_line = 0) { Write("ERROR", a_message); }
        public void ERROR(Func<string> a_message, ATLogEventType a_eventType, ATLogLevel level = ATLogLevel.ERROR, string a_member = "", string a_file = "", int a_line = 0) { Write("ERROR", a_message); }
        public void ERROR(Func<string> a_message, string a_tag, string a_member = "", string a_file = "", int a_line = 0) { Write("ERROR", a_message); }
        public void ERROR(string a_message, Exception a_exception = null, ATLogLevel loglevel = ATLogLevel.ERROR, string a_member = "", string a_file = "", int a_line = 0) { Write("ERROR", a_message, a_exception); }
        public void ERROR(Exception a_exception, string a_message = null, ATLogLevel loglevel = ATLogLevel.ERROR, string a_member = "", string a_file = "", int a_line = 0) { Write("ERROR", a_message, a_exception); }
    }
}

namespace CALBEREL.Atlas.Log.Utils
{
    /// <summary>
    /// Log tags of the host's components.
    /// </summary>
    public static class LogTags
    {
        public const string CC = "CC";
    }
}
