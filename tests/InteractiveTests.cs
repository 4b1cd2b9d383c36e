/*
 * Tests run the interactive host from TestHost.Interactive, where opening a document claims the
 * part in host.Fab on a lease that is renewed while the session lives and released when it closes.
 * Wiring builds the session manager with the interactive part handler and a
 * TcInteractiveShutdownHandler around a TcApplication of its own, so a test can open sessions and
 * shut the host down itself. Shutdown prompts read Console.In, which Answer swaps for a fixed
 * answer during one call. The last test starts the launcher itself on the console channel and
 * feeds it lines through TypedInput while it ends a parent process.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Valdano.DradaRio.AppFW.BaseFramework;
using Valdano.DradaRio.AppFW.BaseFramework.AppFWInterface;
using Valdano.DradaRio.AppFW.BaseFramework.ApplicationSettings;
using Valdano.DradaRio.AppFW.DocumentManagement;
using Valdano.DradaRio.AppFW.UIFramework;
using Valdano.DradaRio.AppFW.ViewManagement;
using Valdano.DradaRio.CoreComponents.Interface.PersistenceInterface;
using Valdano.DradaRio.CoreComponents.Interface.QualityAttribute;
using Valdano.DradaRio.CoreComponents.Interface.TaskFramework;
using Valdano.DradaRio.FadInterface;
using Valdano.DradaRio.FadInterface.Design;
using Valdano.DradaRio.SpaceClaimInfra.Utilities.ApplicationWindowHandler;
using Valdano.DradaRio.SystemFW;
using Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik;
using Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.CADCAMService;
using Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.WorkFacade.SaveCloseHandlers;
using Valdano.DradaRio.WcfInfrastructureInterface;
using Xunit;

namespace LanmeVik.Tests
{
    /// <summary>Interactive OpenDocument, the interactive shutdown and the parent process's end.</summary>
    public class InteractiveTests
    {
        /// <summary>
        /// Ids of the part's two alternatives. The tests pass them as section ids and compare them
        /// with window ids and claimed solutions.
        /// </summary>
        private static readonly Guid Alt1 = Guid.Parse("6f1c2a10-0000-4000-8000-000000000001");
        private static readonly Guid Alt2 = Guid.Parse("6f1c2a10-0000-4000-8000-000000000002");

        [Fact]
        public void OpenDocumentIsRefusedByTheLicence_WithE0153_AndClaimsNothing()
        {
            using (var host = TestHost.Interactive())
            {
                var error = TestHost.Capture(() =>
                {
                    // The licence refuses the request, and the fault's Reason is a single 'x':'y'
                    // pair that mentions TT.
                    var fault = Assert.Throws<FaultException<TcOperationFault>>(() => host.Documents.OpenDocument(1001, "Bend", Alt1.ToString()));
                    Assert.Matches("^'[^']+':'[^']+'$", fault.Detail.Reason);
                    Assert.Contains("TT", fault.Detail.Reason);
                });
                Assert.Contains("STATUS Error [23310153]", error);
                Assert.Contains("LOG Error General: [23310153]", error);
                // ActionState stays Null: the refused open claimed nothing.
                Assert.Equal(TeActionState.Null, host.Fab.FindPart(1001).ActionState);
                Assert.True(host.Documents.CanOpenDocument());
            }
        }

        [Fact]
        public void InteractiveSessionClaimsAndRenews_LoadsRunsActivatesMaps_AndReleaseEndsTheClaim()
        {
            using (var host = TestHost.Interactive())
            {
                ((TcPartDesignLabelling)host.Fab.FindPart(1001).Details.Design.PartsLabelling).Template.Name = "Engraved";
                var wiring = new Wiring(host);
                var session = wiring.Open(1001, Alt2);

                var part = host.Fab.FindPart(1001);
                Assert.Equal(TeActionState.InWork, part.ActionState);
                // The claim runs on a 10-second lease.
                Assert.Equal(TimeSpan.FromSeconds(10), part.Lease);
                // Opening at Alt2 claims only Alt1. Alt2 joins the claimed solutions in the
                // shutdown test once its bend solution uses FabTechnology.
                Assert.Equal(new[] { Alt1 }, part.ClaimedSolutions);
                var solution = wiring.Solution(1001);
                Assert.Equal("1.4301", solution.Session.Model.Material);
                Assert.Equal(new[] { "Alt 1", "Alt 2" }, solution.Session.Model.Alternatives.Select(a => a.Name));
                // The window of the section id passed to Open becomes the active one.
                Assert.Equal(Alt2, wiring.Windows.ActiveWindow.Id);
                var core = solution.GetDesignDocument().RootPart.SCDocObject.GetDocObject().Document.CoreProperties;
                Assert.Equal(new[] { "left and right hand", "Nordwerk GmbH", "mkeller" }, new[] { core.Description, core.Keywords, core.LastModifiedBy });
                // Engraved, the template name set on the part before opening, comes first in the
                // input data offered for the tracing marker.
                Assert.Equal(new[] { "Engraved", "Std-Label", "QR-Small" },
                    TcMetaInfoProvider.GetQualityAttributeSpecification("VALDANO.DradaRio.TracingMarker").DialogSpecification.InputDataProvider.InputData);

                // Polls for up to 8 seconds, less than the 10-second lease, for the expiry to
                // move; a change shows that a renewal came before the lease ran out.
                var claimed = part.LeaseExpires;
                var deadline = DateTime.UtcNow.AddSeconds(8);
                while (host.Fab.FindPart(1001).LeaseExpires == claimed && DateTime.UtcNow < deadline)
                {
                    Thread.Sleep(50);
                }

                Assert.NotEqual(claimed, host.Fab.FindPart(1001).LeaseExpires);
                Assert.Equal(TeActionState.InWork, host.Fab.FindPart(1001).ActionState);

                // The release waits at FAB while the next renewal comes due: that renewal neither claims the part
                // again nor fails on the released part and reports the connection lost.
                Thread.Sleep(3500);
                var log = TestHost.Capture(() =>
                {
                    System.Threading.Tasks.Task close;
                    // This thread holds host.Fab.SyncRoot for 3 seconds while Close runs on
                    // another task. The wait for Close comes only after the lock is released,
                    // because Close cannot get through while this thread holds a lock it needs.
                    lock (host.Fab.SyncRoot)
                    {
                        close = System.Threading.Tasks.Task.Run(() => session.Close());
                        Thread.Sleep(3000);
                    }
                    Assert.True(close.Wait(10000));
                    // Leaves half a second for a late renewal to log inside the captured output.
                    Thread.Sleep(500);
                });
                Assert.Equal(TeActionState.Null, host.Fab.FindPart(1001).ActionState);
                Assert.Equal(1, host.Count("DocumentClosed 1001"));
                // Once closed, the session is gone from the manager.
                Assert.Null(wiring.Sessions.TryGetSession(1001));
                Assert.DoesNotContain("[23310093]", log);
            }
        }

        [Fact]
        public void WithoutSectionIdOnlyTheDesignTasksRun()
        {
            using (var host = TestHost.Interactive())
            {
                var wiring = new Wiring(host);
                // Guid.Empty stands in place of a section id.
                wiring.Open(1001, Guid.Empty);
                var solution = wiring.Solution(1001);
                Assert.Equal("1.4301", solution.Session.Model.Material);
                Assert.Empty(solution.Session.Model.Alternatives);
                Assert.False(solution.Session.Model.AlternativesPresent);
                // Only the bend processor activates a window, and it does not run without a section id.
                Assert.Null(wiring.Windows.ActiveWindow);
            }
        }

        [Fact]
        public void ShutdownAsksOnlyWithAModifiedWindow_CancelKeepsRunning_NoExitsWithoutSaving()
        {
            using (var host = TestHost.Interactive())
            {
                // With no modified window nothing is asked, so the empty input is never read and
                // shutdown goes ahead.
                Assert.True(Answer("", () => host.Instance.Shutdown("FAB asks")));
                Assert.True(host.Application.Exited.WaitOne(5000));
            }

            using (var host = TestHost.Interactive())
            {
                var documents = TcComponentRegistry.Instance.GetRegisteredComponent<TiDocumentManager>();
                // A modified solution document is what makes shutdown ask.
                var sketch = new TcSolutionDocument(Guid.NewGuid(), "Sketch", null) { IsModified = true };
                documents.AddSolutionDocument(sketch);

                // Answering "c" cancels: Shutdown returns false, the following Exit is refused as
                // well, and the document stays open.
                Assert.False(Answer("c\n", () => host.Instance.Shutdown("FAB asks")));
                Assert.False(host.Application.Exit("user closes"));
                Assert.False(sketch.IsClosed);

                // Answering "n" closes without saving: the application exits with the reason
                // passed to Shutdown, and the document is closed and removed.
                Assert.True(Answer("n\n", () => host.Instance.Shutdown("FAB asks")));
                Assert.True(host.Application.Exited.WaitOne(5000));
                Assert.Equal("FAB asks", host.Application.ExitReason);
                Assert.True(sketch.IsClosed);
                Assert.Empty(documents.SolutionDocuments);
            }
        }

        [Fact]
        public void ShutdownYesSavesEverySessionBeforeClosing_AndAFailedSaveKeepsTheApplicationOpen()
        {
            using (var host = TestHost.Interactive())
            {
                var wiring = new Wiring(host);
                wiring.Open(1001, Alt1);
                var part = host.Fab.FindPart(1001);
                // With the part removed from host.Fab, the save under "y" fails.
                host.Fab.Parts.Remove(part);

                // A failed save stops the shutdown: the application keeps running, the session
                // stays, and its window is still modified.
                Assert.False(Answer("y\n", () => wiring.Shutdown.CloseTecZone("FAB asks")));
                Assert.False(wiring.Application.Exited.WaitOne(200));
                Assert.NotNull(wiring.Sessions.TryGetSession(1001));
                Assert.True(wiring.Windows.IsAnyWindowModifiedAndVisible());

                host.Fab.Parts.Add(part);
                // Meanwhile FAB programs Alt 2 with its technology; the part the save hands back carries it to the claim.
                part.Details.BendSolutions[1] = new Valdano.DradaRio.FadInterface.Bend.TcSinglePartBendSolution { SolutionGuid = Alt2, BendProgrammingType = Valdano.DradaRio.FadInterface.Bend.TeBendProgrammingType.FabTechnology };
                Assert.True(Answer("y\n", () => wiring.Shutdown.CloseTecZone("FAB asks")));
                Assert.True(wiring.Application.Exited.WaitOne(5000));
                Assert.Equal(new[] { "DocumentUpdated 1001", "DocumentClosed 1001" }, host.Service.Notifications);
                Assert.Equal(TeActionState.Null, part.ActionState);
                Assert.Equal(new[] { Alt1, Alt2 }, part.ClaimedSolutions);
                Assert.Empty(wiring.Documents.SolutionDocuments);
                // The successful save added a BendMetaData resource to the part.
                Assert.Contains(part.Details.Resources, r => r.ResourceType == TePartFileResourceTypes.BendMetaData);
            }
        }

        [Fact]
        public void ParentProcessEndForcesACloseThatAsksYesNo_OnTheConsoleChannel_AndTheApplicationShutsDown()
        {
            // A "sleep 60" process acts as the parent whose end the launcher watches; its id goes
            // to StartInteractiveService.
            var parent = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false });
            var launcher = new TcTechZoneServiceLauncher();
            var previousIn = Console.In;
            var previousOut = Console.Out;
            var input = new TypedInput();
            var output = new StringWriter();
            try
            {
                launcher.InitializeStartupComponent();
                ((TcApplicationSettingsManager)TcComponentRegistry.Instance.GetRegisteredComponent<TiApplicationSettingsManager>())
                    .SetValue("ConsoleChannel", "true");
                // The processors are registered only after ConsoleChannel has been set to true in
                // the settings just above.
                launcher.RegisterProcessor(TeInputProcessorType.eDesign);
                launcher.RegisterProcessor(TeInputProcessorType.eBend);
                // The console streams are swapped before the service starts, so its console
                // channel reads TypedInput and writes to output.
                Console.SetIn(input);
                Console.SetOut(output);
                launcher.StartInteractiveService(parent.Id, TestHost.InteractiveAddress);
                var application = (TcApplication)TcComponentRegistry.Instance.GetRegisteredComponent<TiApplication>();
                var sketch = new TcSolutionDocument(Guid.NewGuid(), "Sketch", null) { IsModified = true };
                TcComponentRegistry.Instance.GetRegisteredComponent<TiDocumentManager>().AddSolutionDocument(sketch);

                // Ending the parent forces a close. With a modified document open, this prints a
                // question ending in "[y/n]" on the console output.
                parent.Kill();
                Assert.True(SpinWait.SpinUntil(() => output.ToString().Contains("[y/n]"), 10000));
                input.Lines.Add("n");
                Assert.True(application.Exited.WaitOne(10000));
                // The exit reason holds the code and the parent's process name.
                Assert.Equal("[23310091: sleep]", application.ExitReason);
                Assert.True(sketch.IsClosed);
                // The console channel goes on reading requests after the answer.
                input.Lines.Add("GetProductVersion");
                Assert.True(SpinWait.SpinUntil(() => output.ToString().Contains("1.0.0.0"), 10000));
                Assert.DoesNotContain("ERROR", output.ToString());
            }
            finally
            {
                // CompleteAdding comes first, so a ReadLine blocked on TypedInput returns null and
                // the reader sees the end of input before the consoles are restored and the
                // launcher stops.
                input.Lines.CompleteAdding();
                Console.SetIn(previousIn);
                Console.SetOut(previousOut);
                launcher.StopServices();
                launcher.Dispose();
                // The parent is killed here only if it still runs, because a failing test may end
                // before the kill above.
                if (!parent.HasExited)
                {
                    parent.Kill();
                }
            }
        }

        /// <summary>Standard input that the test types into, one line at a time.</summary>
        private sealed class TypedInput : TextReader
        {
            public BlockingCollection<string> Lines { get; } = new BlockingCollection<string>();

            /// <summary>
            /// Blocks until the test adds a line. After CompleteAdding, TryTake fails and null
            /// marks the end of input, as TextReader.ReadLine does. Only ReadLine is overridden, so
            /// other reads fall back to TextReader's defaults, which report end of input.
            /// </summary>
            public override string ReadLine() => Lines.TryTake(out var line, Timeout.Infinite) ? line : null;
        }

        /// <summary>
        /// Console.In is restored in finally, even when ask throws, so later code reads the
        /// previous input again.
        /// </summary>
        private static T Answer<T>(string input, Func<T> ask)
        {
            var previous = Console.In;
            Console.SetIn(new StringReader(input));
            try
            {
                return ask();
            }
            finally
            {
                Console.SetIn(previous);
            }
        }

        /// <summary>The session manager and interactive shutdown handler wired the way the builder wires them for the interactive service.</summary>
        private sealed class Wiring
        {
            public Wiring(TestHost host)
            {
                var registry = TcComponentRegistry.Instance;
                Documents = registry.GetRegisteredComponent<TiDocumentManager>();
                Windows = (TcWindowManager)registry.GetRegisteredComponent<TiWindowManager>();
                var bulletin = registry.GetRegisteredComponent<TiTaskBulletin>();
                var interaction = new TcBendInteractionService();
                Sessions = host.CreateSessionManager(facade => new TcInteractiveFabPartHandler(facade), interaction);
                // The launcher's own handler cancels every exit of the host's application, so this one gets its own.
                Application = new TcApplication();
                registry.Register<TiApplication>(Application);
                mBulletin = bulletin;
                // The handler shares the window manager, bulletin, interaction service, session
                // manager and application that the tests inspect through this object.
                Shutdown = new TcInteractiveShutdownHandler(new TcApplicationForegroundHandler(Windows), bulletin, Windows, interaction,
                    Sessions, new TcApplicationShutdownService(), Application);
            }

            private readonly TiTaskBulletin mBulletin;

            public TiDocumentManager Documents { get; }

            public TcWindowManager Windows { get; }

            public TcCadCamSessionManager Sessions { get; }

            public TcApplication Application { get; }

            public TcInteractiveShutdownHandler Shutdown { get; }

            public TcCadCamSession Open(long id, Guid sectionId)
            {
                // Each open gets a new request id and its own CancellationTokenSource.
                var session = Sessions.CreateSession(id, Guid.NewGuid(), new CancellationTokenSource());
                session.Open("Document open requested", sectionId, null);
                // Fails the test if loading and running the tasks take longer than 20 seconds.
                Assert.True(session.RunningTask.Wait(20000));
                // The last step only queues a task; the host runs it when idle.
                Assert.True(SpinWait.SpinUntil(mBulletin.IsApplicationIdle, 20000));
                return session;
            }

            /// <summary>
            /// Single throws unless exactly one solution document belongs to the id.
            /// </summary>
            public TcSolutionDocument Solution(long id) =>
                Documents.SolutionDocuments.Cast<TcSolutionDocument>().Single(s => s.Session.DocumentId == id);
        }
    }
}
