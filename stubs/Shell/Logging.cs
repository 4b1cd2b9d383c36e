// Stand-in for the host's logging, status messages, message ids, error codes and base exceptions: lines go to standard error.
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using Valdano.DradaRio.Common.Infrastructure.Logging;
using Valdano.DradaRio.Common.Infrastructure.Exceptions;

namespace Valdano.DradaRio.Common.Infrastructure.Logging
{
    public enum TeLoggingLevel
    {
        Error,
        Warning,
        Information,
        Progress
    }

    public enum TeLoggingCategory
    {
        General,
        Trace
    }

    public enum TeMessageType
    {
        Error,
        Information,
        Success,
        Initial
    }

    public interface TiLoggerMixin
    {
        Extensions.TiLogManager LogManager { get; }
    }

    public static class TcLogger
    {
        private static readonly object mLock = new object();

        public static void LogMessage(string message, TeLoggingLevel level, TeLoggingCategory category, Exception exception = null)
        {
            string line = string.Format(CultureInfo.InvariantCulture, "LOG {0} {1}: {2}", level, category, message);
            if (exception != null)
            {
                line += " | " + exception.GetType().Name + ": " + exception.Message;
            }
            lock (mLock)
            {
                Console.Error.WriteLine(line);
            }
        }

        public static void LogMessage(this Exception exception, TeLoggingLevel level = TeLoggingLevel.Error)
        {
            LogMessage(exception.GetType().Name + ": " + exception.Message, level, TeLoggingCategory.General, exception.InnerException);
        }
    }
}

namespace Valdano.DradaRio.Common.Infrastructure.Logging.Extensions
{
    public interface TiLogManager
    {
        void Write(TeLoggingLevel level, string source, string message, Exception exception);
    }

    public sealed class TcLevelLogger
    {
        private readonly TiLogManager mLogManager;
        private readonly TeLoggingLevel mLevel;
        private readonly string mSource;

        internal TcLevelLogger(TiLogManager logManager, TeLoggingLevel level, string source)
        {
            mLogManager = logManager;
            mLevel = level;
            mSource = source;
        }

        public void Print(string message, Exception exception = null)
        {
            mLogManager.Write(mLevel, mSource, message, exception);
        }
    }

    public sealed class TcLog
    {
        internal TcLog(TiLogManager logManager, string source)
        {
            Info = new TcLevelLogger(logManager, TeLoggingLevel.Information, source);
            Error = new TcLevelLogger(logManager, TeLoggingLevel.Error, source);
        }

        public TcLevelLogger Info { get; }
        public TcLevelLogger Error { get; }
    }

    public static class TcLoggerMixinExtensions
    {
        public static TcLog Log(this TiLoggerMixin mixin)
        {
            return new TcLog(mixin.LogManager ?? Loggers.TcValdanoLogManager.Default, mixin.GetType().Name);
        }
    }
}

namespace Valdano.DradaRio.Common.Infrastructure.Logging.Extensions.Loggers
{
    public class TcValdanoLogManager : TiLogManager
    {
        public static readonly TcValdanoLogManager Default = new TcValdanoLogManager();

        public void Write(TeLoggingLevel level, string source, string message, Exception exception)
        {
            TcLogger.LogMessage(source + ": " + message, level, TeLoggingCategory.General, exception);
        }
    }
}

namespace Valdano.DradaRio.SystemFW.Helper
{
    // Message texts are not known here: a message is its id plus its arguments.
    public static class TcMessageUtility
    {
        private static readonly object mLock = new object();

        public static string GetMessage(int id, params object[] args)
        {
            return Format(id, args);
        }

        public static string GetMessage(int id, CultureInfo culture, params object[] args)
        {
            return Format(id, args);
        }

        public static string GetMessageInEnglish(int id, params object[] args)
        {
            return Format(id, args);
        }

        public static void ReportStatus(int id, TeMessageType type, params object[] args)
        {
            ReportStatus(Format(id, args), type);
        }

        public static void ReportStatus(uint id, TeMessageType type, params object[] args)
        {
            ReportStatus(Format(id, args), type);
        }

        public static void ReportStatus(string text, TeMessageType type)
        {
            lock (mLock)
            {
                Console.Error.WriteLine("STATUS " + type + " " + text);
            }
        }

        public static void ReportStatus(Exception exception)
        {
            ReportStatus(new Common.Infrastructure.Exceptions.TcErrorReporter(null).FormatError(exception), TeMessageType.Error);
        }

        public static void LogMessageInEnglish(int id, TeLoggingLevel level, params object[] args)
        {
            TcLogger.LogMessage(Format(id, args), level, TeLoggingCategory.General);
        }

        public static void LogMessageInEnglish(int id, TeLoggingLevel level, Exception exception)
        {
            TcLogger.LogMessage(Format(id, null), level, TeLoggingCategory.General, exception);
        }

        private static string Format(long id, object[] args)
        {
            if (args == null || args.Length == 0)
            {
                return "[" + id + "]";
            }
            return "[" + id + ": " + string.Join(", ", args.Select(a => Convert.ToString(a, CultureInfo.InvariantCulture))) + "]";
        }
    }

    public static class MessageResources
    {
        public const int NoParentProcess = 23310090;
        public const int ParentProcessDied = 23310091;
        public const int ConnectionEstablished = 23310092;
        public const int ConnectionLost = 23310093;
    }

    public enum TiMessageId
    {
        tidAppPlugin_Msg_E0153 = 23310153,
        tidAppPlugin_Msg_E0154 = 23310154
    }

    public static class TcExceptionUtility
    {
        public static void CheckObjectArgumentIsNotNull(object argument, string argumentName)
        {
            if (argument == null)
            {
                throw new ArgumentNullException(argumentName);
            }
        }
    }
}

namespace Valdano.DradaRio.Common.CommonConstants
{
    public static class TcErrorCodes
    {
        public static class ControlBendInterface
        {
            public const string UnknownBendError = nameof(UnknownBendError);
            public const string BendCouldNotLoadPartError = nameof(BendCouldNotLoadPartError);
            public const string BendUnableToHandleRequestDueToOngoingComputation = nameof(BendUnableToHandleRequestDueToOngoingComputation);
        }

        public static class AutomaticProcessing
        {
            public const string UnknownAutoProcessingError = nameof(UnknownAutoProcessingError);
        }
    }
}

namespace Valdano.DradaRio.Common.Infrastructure.Exceptions
{
    [Serializable]
    public class TcException : Exception
    {
        public TcException(string message) : base(message)
        {
        }

        public TcException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected TcException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}

namespace Valdano.DradaRio.SystemFW.Interface
{
    [Serializable]
    public class TcUnhandledException : TcException
    {
        public TcUnhandledException(string message) : base(message)
        {
        }
    }
}
