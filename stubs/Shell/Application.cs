// Stand-in for the host application shell: settings, application and its exit, shutdown service, console interaction, foreground handlers, progress overlay.
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Valdano.DradaRio.AppFW.ViewManagement;
using Valdano.DradaRio.Common.InfrastructureInterface;
using Valdano.DradaRio.SystemFW;

namespace Valdano.DradaRio.AppFW.BaseFramework.ApplicationSettings
{
    public interface TiApplicationSettingsManager
    {
        bool TryGetValue(string key, ref bool value);
        T GetValue<T>(string key);
    }

    // Values come from the program's config file (appSettings); SetValue overrides one for tests.
    public class TcApplicationSettingsManager : TiApplicationSettingsManager
    {
        private readonly ConcurrentDictionary<string, string> mOverrides = new ConcurrentDictionary<string, string>();

        public void SetValue(string key, string value)
        {
            mOverrides[key] = value;
        }

        private string Lookup(string key)
        {
            string value;
            return mOverrides.TryGetValue(key, out value) ? value : ConfigurationManager.AppSettings[key];
        }

        public bool TryGetValue(string key, ref bool value)
        {
            bool parsed;
            if (bool.TryParse(Lookup(key), out parsed))
            {
                value = parsed;
                return true;
            }
            return false;
        }

        public T GetValue<T>(string key)
        {
            string text = Lookup(key);
            if (text == null)
            {
                return default(T);
            }
            return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}

namespace Valdano.DradaRio.AppFW.BaseFramework.AppFWInterface
{
    public class TcExitArgs : EventArgs
    {
        public CancellationTokenSource CancelStatus { get; } = new CancellationTokenSource();
    }

    public interface TiApplication
    {
        event EventHandler<TcExitArgs> ApplicationExiting;
    }

    public class TcApplication : TiApplication
    {
        public event EventHandler<TcExitArgs> ApplicationExiting;

        // Set when the application really exits.
        public ManualResetEvent Exited { get; } = new ManualResetEvent(false);

        public string ExitReason { get; private set; }

        // Asks the handlers; returns false when one of them cancelled the exit.
        public bool Exit(string reason)
        {
            var args = new TcExitArgs();
            ApplicationExiting?.Invoke(this, args);
            if (args.CancelStatus.IsCancellationRequested)
            {
                return false;
            }
            ExitReason = reason;
            Console.WriteLine("Application exiting: " + reason);
            Exited.Set();
            return true;
        }
    }

    public interface TiApplicationShutdownService
    {
        void ShutdownNormally(string reason);
    }

    public class TcApplicationShutdownService : TiApplicationShutdownService
    {
        public void ShutdownNormally(string reason)
        {
            var application = TcComponentRegistry.Instance.GetRegisteredComponent<TiApplication>() as TcApplication;
            if (application == null)
            {
                throw new InvalidOperationException("No application is registered.");
            }
            application.Exit(reason);
        }
    }
}

namespace Valdano.DradaRio.Common.InfrastructureInterface
{
    public enum TeConfirmationIcon
    {
        Question
    }

    public enum TeConfirmationResult
    {
        Yes,
        No,
        Cancel
    }

    public interface TiInteractionService
    {
        TeConfirmationResult GetYesNoCancelConfirmation(string message, string caption, TeConfirmationIcon icon);
        bool GetYesNoConfirmation(string message, string caption, TeConfirmationIcon icon);
    }
}

namespace Valdano.DradaRio.AppFW.UIFramework
{
    // Asks on standard output and reads the answer (y/n/c) from standard input; end of input answers Cancel or No.
    public class TcBendInteractionService : TiInteractionService
    {
        public TeConfirmationResult GetYesNoCancelConfirmation(string message, string caption, TeConfirmationIcon icon)
        {
            char answer = Ask(message, caption, "ync");
            return answer == 'y' ? TeConfirmationResult.Yes : answer == 'n' ? TeConfirmationResult.No : TeConfirmationResult.Cancel;
        }

        public bool GetYesNoConfirmation(string message, string caption, TeConfirmationIcon icon)
        {
            return Ask(message, caption, "yn") == 'y';
        }

        private static char Ask(string message, string caption, string choices)
        {
            while (true)
            {
                Console.WriteLine("{0}: {1} [{2}]", caption, message, string.Join("/", choices.ToCharArray()));
                string line = TcConsoleInput.ReadAnswer();
                if (line == null)
                {
                    return choices[choices.Length - 1];
                }
                line = line.Trim().ToLowerInvariant();
                if (line.Length > 0 && choices.IndexOf(line[0]) >= 0)
                {
                    return line[0];
                }
            }
        }
    }
}

namespace Valdano.DradaRio.AppFW.UIFramework
{
    // Standard input shared by the console channel's reader and the questions: while the reader runs, a question asked
    // on another thread gets the next line it reads; otherwise the question reads standard input itself.
    public static class TcConsoleInput
    {
        private static readonly object mLock = new object();
        private static Thread mReader;
        private static TaskCompletionSource<string> mQuestion;

        // The reader's next request line, or null once input has ended; lines typed for a question are handed over.
        public static string ReadRequest()
        {
            lock (mLock)
            {
                mReader = Thread.CurrentThread;
            }

            while (true)
            {
                string line = TcConsoleInput.ReadAnswer();
                TaskCompletionSource<string> question;
                lock (mLock)
                {
                    question = mQuestion;
                    mQuestion = null;
                    if (line == null)
                    {
                        mReader = null;
                    }
                }

                if (question == null)
                {
                    return line;
                }

                question.SetResult(line);
                if (line == null)
                {
                    return null;
                }
            }
        }

        public static string ReadAnswer()
        {
            TaskCompletionSource<string> question = null;
            lock (mLock)
            {
                if (mReader != null && mReader != Thread.CurrentThread)
                {
                    question = mQuestion = new TaskCompletionSource<string>();
                }
            }

            return question == null ? Console.In.ReadLine() : question.Task.Result;
        }
    }
}

namespace Valdano.DradaRio.SpaceClaimInfra.Utilities.ApplicationWindowHandler
{
    public interface TiApplicationForegroundHandler
    {
        void BringWorkToForeground();
        void MoveTecZoneToBackground();
        void PrepareForShutdown();
    }

    // The stand-in has no windows to bring to the foreground or send to the background.
    public class TcApplicationForegroundHandler : TiApplicationForegroundHandler
    {
        public TcApplicationForegroundHandler(TiWindowManager windowManager)
        {
        }

        public void BringWorkToForeground()
        {
        }

        public void MoveTecZoneToBackground()
        {
        }

        public void PrepareForShutdown()
        {
        }
    }

    public class TcNullApplicationForegroundHandler : TiApplicationForegroundHandler
    {
        public void BringWorkToForeground()
        {
        }

        public void MoveTecZoneToBackground()
        {
        }

        public void PrepareForShutdown()
        {
        }
    }
}

namespace Valdano.DradaRio.AppFW.ViewManagement
{
    // Shows its text by printing it on standard output.
    public class TcProgressOverlayService : IDisposable
    {
        private readonly string mTitle;

        public TcProgressOverlayService(string title)
        {
            mTitle = title;
        }

        public void ShowNonModalOverlay(string text)
        {
            Console.WriteLine("[{0}] {1}", mTitle, text);
        }

        // A printed overlay has nothing to take down.
        public void Dispose()
        {
        }
    }
}

namespace Valdano.DradaRio.ApplicationDataSessionInfra
{
    public static class Resource
    {
        public static string DradaRio_MESSAGE_CAPTION => "DradaRio_MESSAGE_CAPTION";
    }
}
