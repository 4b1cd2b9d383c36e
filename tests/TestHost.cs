using System;
using System.IO;
using System.Linq;
using System.Threading;
using Valdano.DradaRio.AppFW.BaseFramework;
using Valdano.DradaRio.AppFW.BaseFramework.AppFWInterface;
using Valdano.DradaRio.AppFW.BaseFramework.ApplicationSettings;
using Valdano.DradaRio.Common.BaseConnector.BaseService;
using Valdano.DradaRio.Common.CadCamConnector.CadCamService;
using Valdano.DradaRio.Common.ServiceFacadeInterface;
using Valdano.DradaRio.SystemFW;
using Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik;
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
        public const string AutoAddress = "net.tcp://localhost/bend-announce";
        public const string InteractiveAddress = "net.pipe://localhost/bend";

        private TestHost(bool auto, uint lowMemoryPercent, bool autoMode)
        {
            SeedFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fab");
            TcFabStore.Instance.Reset(SeedFolder);
            Launcher = new TcTechZoneServiceLauncher();
            Launcher.InitializeStartupComponent();
            Settings.SetValue("AutoMode", autoMode.ToString());
            Settings.SetValue("NC_SetupReport_DoNotRelease", "false");
            Settings.SetValue("SheetMetal.Design.ExtractNestingTemplateFromSheet", "true");
            Launcher.RegisterProcessor(TeInputProcessorType.eDesign);
            Launcher.RegisterProcessor(TeInputProcessorType.eBend);
            if (auto)
            {
                Launcher.StartAutoWorkService(-1, AutoAddress, "pool-A", lowMemoryPercent);
                Service = TcCadCamService.TryGetOpened(new Uri(AutoAddress));
            }
            else
            {
                Launcher.StartInteractiveService(-1, InteractiveAddress);
                Service = TcCadCamService.TryGetOpened(new Uri(InteractiveAddress));
            }
        }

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

        public string Actions(string name) => File.ReadAllText(Path.Combine(SeedFolder, name));

        /// <summary>Waits until FAB has been told the notification, e.g. "DocumentClosed 1001".</summary>
        public void WaitFor(string notification, int count = 1)
        {
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (Count(notification) < count)
            {
                Assert.True(DateTime.UtcNow < deadline, "FAB was not told: " + notification);
                Thread.Sleep(20);
            }
        }

        public int Count(string notification)
        {
            lock (Service.Notifications)
            {
                return Service.Notifications.Count(n => n == notification);
            }
        }

        public void Dispose()
        {
            Launcher.StopServices();
            Launcher.Dispose();
            Launcher.CleanupStartupComponent();
        }
    }
}
