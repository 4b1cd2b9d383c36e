/*
 * Starts one launcher per test with both the design and bend processors registered, points the
 * shared FAB store at the test's fab folder, and finds the opened CAD/CAM service by its address
 * so tests can reach its handlers. Settings and application components are read from the global
 * component registry on each access, not held in fields. Dispose undoes the start in reverse
 * order. Test parallelization is turned off for the assembly, because the FAB store, the component
 * registry and the opened services are shared singletons. Other helpers read action files, poll
 * the service's notifications, capture standard error and wire a session manager from registered
 * components.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Valdano.DradaRio.AppFW.BaseFramework;
using Valdano.DradaRio.AppFW.BaseFramework.AppFWInterface;
using Valdano.DradaRio.AppFW.BaseFramework.ApplicationSettings;
using Valdano.DradaRio.AppFW.DocumentManagement;
using Valdano.DradaRio.AppFW.MVVM.ViewModel;
using Valdano.DradaRio.AppFW.ViewManagement;
using Valdano.DradaRio.Common.CadCamConnector.CadCamService;
using Valdano.DradaRio.Common.ServiceFacadeInterface;
using Valdano.DradaRio.Common.Infrastructure.Exceptions;
using Valdano.DradaRio.Common.InfrastructureInterface;
using Valdano.DradaRio.CoreComponents.Interface.PersistenceInterface;
using Valdano.DradaRio.CoreComponents.Interface.TaskFramework;
using Valdano.DradaRio.SystemFW;
using Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik;
using Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.CADCAMService;
using Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.WorkFacade.InputProcessing;
using Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.WorkFacade.SaveCloseHandlers;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanmeVik.Tests
{
    /// <summary>
    /// Plays the host's part the way examples/Host does: a launcher with both processors, started as an
    /// automatic worker or an interactive service, over a FAB store seeded from examples/Host/fab.
    /// </summary>
    internal sealed class TestHost : IDisposable
    {
        /// <summary>
        /// Fixed addresses: the service is looked up again by the same Uri, and StartTests checks
        /// these addresses after stopping.
        /// </summary>
        public const string AutoAddress = "net.tcp://localhost/bend-announce";
        public const string InteractiveAddress = "net.pipe://localhost/bend";

        private TestHost(bool auto, uint lowMemoryPercent, bool autoMode)
        {
            SeedFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fab");
            // The store is reset before the launcher starts, so each host begins from the seeded
            // FAB data.
            TcFabStore.Instance.Reset(SeedFolder);
            Launcher = new TcTechZoneServiceLauncher();
            Launcher.InitializeStartupComponent();
            // Settings is read from the component registry. These writes come after
            // InitializeStartupComponent and before the processors are registered and the service
            // is started.
            Settings.SetValue("AutoMode", autoMode.ToString());
            Settings.SetValue("NC_SetupReport_DoNotRelease", "false");
            Settings.SetValue("SheetMetal.Design.ExtractNestingTemplateFromSheet", "true");
            Launcher.RegisterProcessor(TeInputProcessorType.eDesign);
            Launcher.RegisterProcessor(TeInputProcessorType.eBend);
            if (auto)
            {
                // Service is whatever is open at the address afterwards and can be null; in that
                // case Documents and Instance throw NullReferenceException.
                Launcher.StartAutoWorkService(-1, AutoAddress, "pool-A", lowMemoryPercent);
                Service = TcCadCamService.TryGetOpened(new Uri(AutoAddress));
            }
            else
            {
                Launcher.StartInteractiveService(-1, InteractiveAddress);
                Service = TcCadCamService.TryGetOpened(new Uri(InteractiveAddress));
            }
        }

        /// <summary>
        /// The constructor is private, and Auto passes true for both the mode and AutoMode while
        /// Interactive passes false for both. The AutoMode setting therefore matches the service
        /// that was started.
        /// </summary>
        public static TestHost Auto(uint lowMemoryPercent = 0) => new TestHost(true, lowMemoryPercent, true);

        public static TestHost Interactive() => new TestHost(false, 0, false);

        public string SeedFolder { get; }

        public TcTechZoneServiceLauncher Launcher { get; }

        public TcCadCamService Service { get; }

        public TiDocumentHandler Documents => Service.DocumentHandler;

        public TiCadCamInstanceHandler Instance => Service.InstanceHandler;

        public TcFabStore Fab => TcFabStore.Instance;

        public TcApplicationSettingsManager Settings =>
            (TcApplicationSettingsManager)TcComponentRegistry.Instance.GetRegisteredComponent<TiApplicationSettingsManager>();

        public TcApplication Application => (TcApplication)TcComponentRegistry.Instance.GetRegisteredComponent<TiApplication>();

        /// <summary>
        /// Reads an action file, such as "actions-1001.json", from the seed folder as text.
        /// </summary>
        public string Actions(string name) => File.ReadAllText(Path.Combine(SeedFolder, name));

        /// <summary>Waits until FAB has been told the notification, e.g. "DocumentClosed 1001".</summary>
        public void WaitFor(string notification, int count = 1)
        {
            // Polls every 20 ms for up to 20 seconds. With count 2 it returns only after the
            // notification has arrived twice. Once the deadline passes, the Assert fails the test.
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (Count(notification) < count)
            {
                Assert.True(DateTime.UtcNow < deadline, "FAB was not told: " + notification);
                Thread.Sleep(20);
            }
        }

        public int Count(string notification)
        {
            // Locks the list itself; code that adds notifications has to lock the same object for
            // this count to be consistent.
            lock (Service.Notifications)
            {
                return Service.Notifications.Count(n => n == notification);
            }
        }

        /// <summary>
        /// A session manager wired the way the builder wires it (without the memory check), with the given part load
        /// strategy; the licence check in the dispatcher is left out, so the work behind it can be tried.
        /// </summary>
        public TcCadCamSessionManager CreateSessionManager(Func<TiPartFacade, TcFabPartHandler> partLoadStrategy,
            TiInteractionService interaction)
        {
            var registry = TcComponentRegistry.Instance;
            var settings = registry.GetRegisteredComponent<TiApplicationSettingsManager>();
            var documents = registry.GetRegisteredComponent<TiDocumentManager>();
            var windows = registry.GetRegisteredComponent<TiWindowManager>();
            var sessions = registry.GetRegisteredComponent<TiDataSessionManager>();
            var contexts = registry.GetRegisteredComponent<TiContextManager>();
            var bulletin = registry.GetRegisteredComponent<TiTaskBulletin>();
            // Both processors get the same registered components. The list is built once, and the
            // factory's lambda returns this same list on every call.
            var processors = new List<TcInputProcessorBase>
            {
                new TcDesignInputProcessor(settings, documents, windows, sessions, contexts, bulletin),
                new TcBendInputProcessor(settings, documents, windows, sessions, contexts, bulletin)
            };
            var errorReporter = new TcErrorReporter(interaction);
            // The notifier and the factory share one error reporter, and the manager gets the same
            // notifier the factory uses.
            var notifier = new TcPartStateNotifier(Service, errorReporter);
            var partFacade = Launcher.PartFacade;
            // The part load strategy is applied to the launcher's part facade whenever the factory
            // calls the delegate. An empty close-callback list is passed.
            var factory = new TcCadCamSessionFactoryBase(() => partLoadStrategy(partFacade), partFacade, notifier,
                errorReporter, documents, () => processors, new List<TiClosePartCallback>(), Launcher.CutJobFacade);
            return new TcCadCamSessionManager(factory, notifier);
        }

        /// <summary>What the action writes to standard error: the status and log lines.</summary>
        public static string Capture(Action action)
        {
            // Console.Error is restored in finally even if the action throws. In that case the
            // exception propagates and nothing is returned.
            var previous = Console.Error;
            var writer = new StringWriter();
            Console.SetError(writer);
            try
            {
                action();
            }
            finally
            {
                Console.SetError(previous);
            }

            return writer.ToString();
        }

        public void Dispose()
        {
            // Stops the services before disposing the launcher and cleans up the startup component
            // last, reversing the constructor's order.
            Launcher.StopServices();
            Launcher.Dispose();
            Launcher.CleanupStartupComponent();
        }
    }
}
