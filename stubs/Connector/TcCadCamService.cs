// Stand-in for the CAD/CAM connector service: in-process host registry, announcement, FAB notifications, console channel.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Unity;
using Valdano.DradaRio.AppFW.BaseFramework.ApplicationSettings;
using Valdano.DradaRio.AppFW.UIFramework;
using Valdano.DradaRio.SystemFW;
using Valdano.DradaRio.WcfInfrastructureInterface;

namespace Valdano.DradaRio.Common.CadCamConnector.CadCamService
{
    public class TcCadCamService : IDisposable
    {
        private static readonly Dictionary<Uri, TcCadCamService> mOpened = new Dictionary<Uri, TcCadCamService>();
        private static readonly object mLock = new object();
        private static TcCadCamService mConsoleService;
        private static Thread mConsoleThread;

        private Uri mUri;

        // Set when standard input of the console channel has ended.
        public static readonly ManualResetEvent ConsoleInputEnded = new ManualResetEvent(false);

        private TcCadCamService()
        {
        }

        public static TcCadCamService Create(IUnityContainer container)
        {
            return new TcCadCamService();
        }

        public static TcCadCamService TryGetOpened(Uri uri)
        {
            lock (mLock)
            {
                return mOpened.TryGetValue(uri, out var service) ? service : null;
            }
        }

        public TiDocumentHandler DocumentHandler { get; private set; }

        public TiCadCamInstanceHandler InstanceHandler { get; private set; }

        // What FAB was told, e.g. "DocumentClosed 1001".
        public List<string> Notifications { get; } = new List<string>();

        public IDictionary<string, string> AnnouncedDescription { get; private set; }

        public Version AnnouncedVersion { get; private set; }

        public void AttachDocumentHandler(TiDocumentHandler documentHandler)
        {
            DocumentHandler = documentHandler;
        }

        public void AttachInstanceHandler(TiCadCamInstanceHandler instanceHandler)
        {
            InstanceHandler = instanceHandler;
        }

        public void Detach()
        {
            DocumentHandler = null;
            InstanceHandler = null;
        }

        public void OpenServiceHost(Uri uri)
        {
            Open(uri);
            StartConsoleChannel();
        }

        public void OpenDiscoverableServiceHost(Uri uri)
        {
            Open(uri);
            AnnouncedDescription = new Dictionary<string, string>(InstanceHandler.GetDescription());
            AnnouncedVersion = InstanceHandler.GetProductVersion();
            Console.WriteLine("Announced at {0}: {1}, version {2}", uri, FormatPairs(AnnouncedDescription), AnnouncedVersion);
            StartConsoleChannel();
        }

        public void CloseServiceHost(bool wait)
        {
            lock (mLock)
            {
                if (mUri == null)
                {
                    return;
                }

                mOpened.Remove(mUri);
                if (mConsoleService == this)
                {
                    mConsoleService = null;
                }
            }

            Console.WriteLine("Service host closed at " + mUri);
            mUri = null;
        }

        public void Dispose()
        {
            CloseServiceHost(false);
            Detach();
        }

        public void DocumentUpdated(long documentId)
        {
            Notify("DocumentUpdated " + documentId);
        }

        public void DocumentClosed(long documentId)
        {
            Notify("DocumentClosed " + documentId);
        }

        public void NavigateTo(long documentId, string documentType, ICollection<string> partIds)
        {
            Notify(string.Format("NavigateTo {0} {1} [{2}]", documentId, documentType,
                string.Join(", ", partIds ?? new string[0])));
        }

        // Runs one console request line against the attached handlers and returns the reply line.
        public string Execute(string line)
        {
            var words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (words[0])
                {
                    case "Calculate":
                        Documents().Calculate(Id(words), Word(words, 2), File.ReadAllText(Word(words, 3)));
                        return "OK";
                    case "OpenDocument":
                        Documents().OpenDocument(Id(words), Word(words, 2), words.Length > 3 ? words[3] : null);
                        return "OK";
                    case "Cancel":
                        Documents().Cancel(Id(words));
                        return "OK";
                    case "CanOpenDocument":
                        return Documents().CanOpenDocument().ToString();
                    case "RequestDocumentClose":
                        return Documents().RequestDocumentClose(Id(words)).ToString();
                    case "DocumentUpdated":
                        Documents().DocumentUpdated(Id(words));
                        return "OK";
                    case "Shutdown":
                        return Instance().Shutdown(string.Join(" ", words.Skip(1))).ToString();
                    case "GetDescription":
                        return FormatPairs(Instance().GetDescription());
                    case "GetProductVersion":
                        return Instance().GetProductVersion().ToString();
                    default:
                        throw new NotSupportedException("unknown request " + words[0]);
                }
            }
            catch (FaultException<TcOperationFault> fault)
            {
                return "FAULT" + (fault.Detail.ErrorCode == null ? "" : " " + fault.Detail.ErrorCode) + ": " +
                       fault.Detail.Reason;
            }
            catch (Exception exception)
            {
                return string.Format("ERROR {0}: {1}", exception.GetType().Name, exception.Message);
            }
        }

        private void Notify(string notification)
        {
            lock (Notifications)
            {
                Notifications.Add(notification);
            }

            Console.WriteLine("FAB told: " + notification);
        }

        private TiDocumentHandler Documents()
        {
            return DocumentHandler ?? throw new InvalidOperationException("no document handler attached");
        }

        private TiCadCamInstanceHandler Instance()
        {
            return InstanceHandler ?? throw new InvalidOperationException("no instance handler attached");
        }

        private static string Word(string[] words, int index)
        {
            if (words.Length <= index)
            {
                throw new ArgumentException(words[0] + " needs " + index + " argument(s)");
            }

            return words[index];
        }

        private static long Id(string[] words)
        {
            return long.Parse(Word(words, 1));
        }

        private static string FormatPairs(IDictionary<string, string> pairs)
        {
            return string.Join(" ", pairs.Select(pair => pair.Key + "=" + pair.Value));
        }

        private void Open(Uri uri)
        {
            lock (mLock)
            {
                if (mOpened.ContainsKey(uri))
                {
                    throw new AddressAlreadyInUseException("A service host is already open at " + uri);
                }

                mOpened[uri] = this;
                mUri = uri;
            }

            Console.WriteLine("Service host open at " + uri);
        }

        private void StartConsoleChannel()
        {
            bool consoleChannel = false;
            TcComponentRegistry.Instance.GetRegisteredComponent<TiApplicationSettingsManager>()?
                .TryGetValue("ConsoleChannel", ref consoleChannel);
            if (!consoleChannel)
            {
                return;
            }

            lock (mLock)
            {
                mConsoleService = this;
                if (mConsoleThread != null)
                {
                    return;
                }

                mConsoleThread = new Thread(ReadConsole) { IsBackground = true, Name = "Console channel" };
                mConsoleThread.Start();
            }
        }

        // One reader per process: each line goes to the host that opened the console channel last.
        private static void ReadConsole()
        {
            string line;
            while ((line = TcConsoleInput.ReadRequest()) != null)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                TcCadCamService service;
                lock (mLock)
                {
                    service = mConsoleService;
                }

                Console.WriteLine(service == null ? "ERROR InvalidOperationException: no service host open" : service.Execute(line));
            }

            lock (mLock)
            {
                mConsoleThread = null;
            }

            ConsoleInputEnded.Set();
        }
    }
}
