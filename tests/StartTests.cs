/*
 * Drives TcTechZoneServiceLauncher, either through TestHost or directly, through these cases:
 * starting as an automatic worker or an interactive service, stopping, rejecting an unknown
 * processor type, and the document handler's answers to open and close requests. Each test ends by
 * disposing its host or by stopping and disposing the launcher, because the lookup of opened
 * services by address is shared across tests.
 */
using System;
using Valdano.DradaRio.AppFW.BaseFramework;
using Valdano.DradaRio.Common.CadCamConnector.CadCamService;
using Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik;
using Xunit;

namespace LanmeVik.Tests
{
    /// <summary>Start and stop, CanOpenDocument and close requests.</summary>
    public class StartTests
    {
        [Fact]
        public void AutoWorkerAnnouncesPoolBendAndVersion_AndStopClosesTheHost()
        {
            var host = TestHost.Auto();
            Assert.Equal("pool-A", host.Service.AnnouncedDescription["AutoTecPoolName"]);
            Assert.Equal("Bend", host.Service.AnnouncedDescription["AutoTecProcessingType"]);
            Assert.Equal(typeof(TcTechZoneServiceLauncher).Assembly.GetName().Version, host.Service.AnnouncedVersion);

            host.Dispose();
            // After Dispose stops the services, nothing is found open at the worker's address any
            // more.
            Assert.Null(TcCadCamService.TryGetOpened(new Uri(TestHost.AutoAddress)));
        }

        [Fact]
        public void InteractiveServiceOpensAtItsUri_AndAnEmptyUriOpensNothing()
        {
            using (var host = TestHost.Interactive())
            {
                Assert.NotNull(host.Service);
            }

            var launcher = new TcTechZoneServiceLauncher();
            launcher.InitializeStartupComponent();
            // With an empty address no service is opened, so the lookup at the interactive address
            // used by the host above finds nothing.
            launcher.StartInteractiveService(-1, string.Empty);
            Assert.Null(TcCadCamService.TryGetOpened(new Uri(TestHost.InteractiveAddress)));
            launcher.StopServices();
            launcher.Dispose();
        }

        [Fact]
        public void UnknownProcessorTypeIsRejected()
        {
            var launcher = new TcTechZoneServiceLauncher();
            launcher.InitializeStartupComponent();
            // The cast value is not one of the processor types the launcher accepts, so
            // RegisterProcessor throws instead of ignoring it.
            Assert.Throws<ArgumentOutOfRangeException>(() => launcher.RegisterProcessor((TeInputProcessorType)42));
        }

        [Fact]
        public void CanOpenDocumentIsTrueOnlyWhileNoSessionIsOpen()
        {
            using (var host = TestHost.Auto())
            {
                Assert.True(host.Documents.CanOpenDocument());
                // Calculate starts work on document 1001. While that session is open
                // CanOpenDocument is false. It turns true again only once FAB has been told
                // "DocumentClosed 1001".
                host.Documents.Calculate(1001, "Bend", host.Actions("actions-1001.json"));
                Assert.False(host.Documents.CanOpenDocument());
                host.WaitFor("DocumentClosed 1001");
                Assert.True(host.Documents.CanOpenDocument());
            }
        }

        [Fact]
        public void CloseRequestsAreDeclined_AndDocumentUpdatedIsNotImplemented()
        {
            using (var host = TestHost.Interactive())
            {
                Assert.False(host.Documents.RequestDocumentClose(1001));
                Assert.Throws<NotImplementedException>(() => host.Documents.DocumentUpdated(1001));
            }
        }
    }
}
