/*
 * Each test starts an automatic host with TestHost.Auto and sends Calculate requests whose action
 * streams are JSON arrays of control tasks. It then judges the run by the notifications recorded
 * on host.Service, the part's state in host.Fab, and the TTNG document read back from the part's
 * last stored work resource through StoredBytes and StoredTtng. Calculate returns while the run
 * goes on, so tests wait for a DocumentClosed notification and poll CanOpenDocument before the
 * next request. To catch a run in progress, Slow lengthens the stream and HoldWorker then blocks
 * the task framework's worker on a gate the test opens later. Comparing stored bytes before and
 * after a run shows whether a failed or canceled run saved anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Threading;
using Valdano.DradaRio.AppFW.DocumentManagement;
using Valdano.DradaRio.AppFW.MVVM.ViewModel;
using Valdano.DradaRio.AppFW.UIFramework;
using Valdano.DradaRio.Common.CommonConstants;
using Valdano.DradaRio.Common.TtngReadWriteImpl;
using Valdano.DradaRio.Common.TtngReadWriteInterface;
using Valdano.DradaRio.CoreComponents.Interface.TaskFramework;
using Valdano.DradaRio.CoreComponents.TaskFramework;
using Valdano.DradaRio.FadInterface;
using Valdano.DradaRio.SystemFW;
using Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.CADCAMService;
using Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.WorkFacade.SaveCloseHandlers;
using Valdano.DradaRio.WcfInfrastructureInterface;
using Xunit;

namespace LanmeVik.Tests
{
    /// <summary>
    /// Calculate, Cancel, the low-memory check and the automatic worker's shutdown (it waits for calculations),
    /// the Calculate error paths and the session rules they rest on.
    /// </summary>
    public class CalculateTests
    {
        /// <summary>
        /// Id of the alternative that the 1001 action stream names "Alt 3". The tests find it by
        /// this id in the saved results and use it as a target that exists on part 1001 once that
        /// stream has run.
        /// </summary>
        private const string Alt3 = "6f1c2a10-0000-4000-8000-000000000003";

        [Fact]
        public void Calculate_RunsStoredAndStreamedTasks_SavesToFab_ThenTheNextCalculateLoadsWhatWasSaved()
        {
            using (var host = TestHost.Auto())
            {
                host.Documents.Calculate(1001, "Bend", host.Actions("actions-1001.json"));
                host.WaitFor("DocumentClosed 1001");
                // The list holds every notification so far, in order, so this also shows that a
                // successful run sends exactly one update before its close.
                Assert.Equal(new[] { "DocumentUpdated 1001", "DocumentClosed 1001" }, host.Service.Notifications);
                // Polled before the second Calculate, so the second run does not meet the busy
                // refusal checked in Calculate_Faults.
                WaitUntil(() => host.Documents.CanOpenDocument());

                // Reads what the run stored, not the input, because StoredBytes takes the last
                // work resource on the part.
                var saved = StoredTtng(host, 1001);
                var design = saved.WorkResults.GeometryAsDesignedResult.Values;
                Assert.Equal("Bracket-B", design["PartName"]);
                Assert.Equal("Bracket 2mm, revised", design["Description"]);
                Assert.Equal("DC01", design["Material"]);
                Assert.Equal("DC01 1.5mm", design["RawMaterial"]);
                // ToDictionary throws on a repeated name, so this line also checks that the
                // alternative names are distinct.
                var alternatives = saved.WorkResults.AlternativeResults.ToDictionary(a => a.Values["Name"], a => a.Values);
                // Sorted because the test does not depend on the order of AlternativeResults.
                Assert.Equal(new[] { "Alt 1", "Alt 2 (Press-C)", "Alt 3" }, alternatives.Keys.OrderBy(k => k));
                Assert.Equal("Heavy", alternatives["Alt 1"]["ToolList"]);
                Assert.Equal("Press-C", alternatives["Alt 2 (Press-C)"]["Machine"]);
                Assert.Equal("Press-A", alternatives["Alt 3"]["Machine"]);
                Assert.Contains(Resources(host, 1001), r => r.ResourceType == TePartFileResourceTypes.BendMetaData && r.FilePath == "Bracket.json");

                // Alt 3 exists only in what the first run saved; the second run fails unless it loaded it.
                host.Documents.Calculate(1001, "Bend", host.Actions("actions-1001-again.json"));
                // The second argument asks for the second DocumentClosed 1001. The first run's
                // notification is already recorded, so waiting for one would return at once.
                host.WaitFor("DocumentClosed 1001", 2);
                Assert.Equal(2, host.Count("DocumentUpdated 1001"));
                saved = StoredTtng(host, 1001);
                Assert.Equal("Bracket-B", saved.WorkResults.GeometryAsDesignedResult.Values["PartName"]);
                Assert.Equal(Alt3, saved.WorkResults.GeometryAsDesignedResult.Values["UnfoldingFromAlternative"]);
                var alt3 = saved.WorkResults.AlternativeResults.Single(a => a.Id == Guid.Parse(Alt3)).Values;
                Assert.Equal("Press-D", alt3["Machine"]);
                // Alt 3 must have been recalculated against the design's current revision, so its
                // CalculatedRevision equals the design's DesignRevision.
                Assert.Equal(saved.WorkResults.GeometryAsDesignedResult.Values["DesignRevision"], alt3["CalculatedRevision"]);
                // A successful run leaves no processing error on the part.
                Assert.Null(host.Fab.FindPart(1001).ProcessingError);
            }
        }

        [Fact]
        public void Calculate_AppliesThePartLabellingRules_ToTheLabelPlacedOnThePart()
        {
            using (var host = TestHost.Auto())
            {
                // Capture collects the status output written during the three runs, for the counts
                // at the end.
                var status = TestHost.Capture(() =>
                {
                    foreach (var id in new long[] { 1006, 1001, 1003 })
                    {
                        // An empty action stream, so only the stored part data and the labelling
                        // rules decide the saved values.
                        host.Documents.Calculate(id, "Bend", "[]");
                        host.WaitFor("DocumentClosed " + id);
                        WaitUntil(() => host.Documents.CanOpenDocument());
                    }
                });

                // FAB's template differs and its alignment is No: the marker becomes a No for FAB's template.
                var plate = StoredTtng(host, 1006).WorkResults.GeometryAsDesignedResult.Values;
                Assert.Equal(new[] { "QR-Small", "No" }, new[] { plate["Labelling.Teilekennzeichnung"], plate["Labelling.TracingMarker"] });
                // The same template, another alignment: the marker is removed and the barcode's processing type set.
                var bracket = StoredTtng(host, 1001).WorkResults.GeometryAsDesignedResult.Values;
                Assert.False(bracket.ContainsKey("Labelling.TracingMarker"));
                Assert.Equal("NONE", bracket["Labelling.DataMatrixProcessingType"]);
                // No labelling for the order while the part carries a template: the same for the note.
                var frame = StoredTtng(host, 1003).WorkResults.GeometryAsDesignedResult.Values;
                Assert.False(frame.ContainsKey("Labelling.TracingMarker"));
                Assert.Equal("NONE", frame["Labelling.TextProcessingType"]);
                // The brackets are escaped for Regex. Over the three runs the first code must be
                // reported exactly twice and the second exactly once.
                Assert.Equal(2, Regex.Matches(status, @"STATUS Information \[23312001\]").Count);
                Assert.Equal(1, Regex.Matches(status, @"STATUS Information \[23312002\]").Count);
            }
        }

        [Fact]
        public void Calculate_AnAssemblyWithExternalizedComponents_LeavesItsImportedFileOut_AndConsumesTheComponentMarker()
        {
            using (var host = TestHost.Auto())
            {
                var status = TestHost.Capture(() =>
                {
                    host.Documents.Calculate(1003, "Bend", "[]");
                    host.WaitFor("DocumentClosed 1003");
                });

                Assert.Contains("STATUS Information [23310011]", status);
                // The imported geometry file is not kept as a resource of the part, while
                // ImportedFilePath still records its path.
                Assert.DoesNotContain(Resources(host, 1003), r => r.FilePath == "Frame.stp");
                var frame = StoredTtng(host, 1003).WorkResults.GeometryAsDesignedResult.Values;
                Assert.Equal("fab/1003/Frame.stp", frame["ImportedFilePath"]);
                Assert.False(frame.ContainsKey("Component.AssemblyComponentUpdated"));
            }
        }

        [Fact]
        public void Calculate_Faults_ForAnUnknownPartAndABusyHost_AndAFailingTaskWritesTheErrorToFabAndCloses()
        {
            using (var host = TestHost.Auto())
            {
                // Part 9999 does not exist. The fault comes back from Calculate itself, and the
                // host stays free for the next request.
                var fault = Assert.Throws<FaultException<TcOperationFault>>(
                    () => host.Documents.Calculate(9999, "Bend", host.Actions("actions-1001.json")));
                Assert.Equal(TcErrorCodes.ControlBendInterface.BendCouldNotLoadPartError, fault.Detail.ErrorCode);
                Assert.True(host.Documents.CanOpenDocument());

                host.Documents.Calculate(1001, "Bend", Slow(host.Actions("actions-1001.json")));
                // Queued after the slow run has started, so the worker is still busy when the 1002
                // request arrives.
                var gate = HoldWorker();
                fault = Assert.Throws<FaultException<TcOperationFault>>(
                    () => host.Documents.Calculate(1002, "Bend", host.Actions("actions-1002.json")));
                Assert.Equal(TcErrorCodes.ControlBendInterface.BendUnableToHandleRequestDueToOngoingComputation, fault.Detail.ErrorCode);
                // Besides the ErrorCode, the fault's Reason carries the status code as text.
                Assert.Contains("23310001", fault.Detail.Reason);
                gate.Set();
                host.WaitFor("DocumentClosed 1001");
                Assert.Equal("Bracket-B", StoredTtng(host, 1001).WorkResults.GeometryAsDesignedResult.Values["PartName"]);
                // The refused request changed nothing on part 1002: its only resource is still
                // Cover.dxf, and no DocumentClosed was sent for it.
                Assert.Equal(new[] { "Cover.dxf" }, Resources(host, 1002).Select(r => r.FilePath));
                Assert.Equal(0, host.Count("DocumentClosed 1002"));
                WaitUntil(() => host.Documents.CanOpenDocument());

                // The second task names an alternative the part does not have; the third never starts.
                var before = StoredBytes(host, 1001);
                host.Documents.Calculate(1001, "Bend", Stream(Task("Set_Alternative_Name", Alt3, "\"AlternativeName\":\"X\""),
                                                             Task("Set_Machine", "6f1c2a10-0000-4000-8000-0000000000ff", "\"CellInfo\":{\"CellId\":1,\"MachineName\":\"M\"}"),
                                                             Task("Set_Alternative_Name", Alt3, "\"AlternativeName\":\"Y\"")));
                // The failed run still closes the document, and a second DocumentUpdated 1001
                // arrives while the error code is written to the part.
                host.WaitFor("DocumentClosed 1001", 2);
                host.WaitFor("DocumentUpdated 1001", 2);
                Assert.Equal(TcErrorCodes.AutomaticProcessing.UnknownAutoProcessingError, host.Fab.FindPart(1001).ProcessingError);
                // The stored bytes equal the copy taken before the run, so the first task's rename
                // was not saved either.
                Assert.Equal(before, StoredBytes(host, 1001));
                WaitUntil(() => host.Documents.CanOpenDocument());

                // A failing last task is checked like the others: the rename before it is not saved.
                host.Documents.Calculate(1001, "Bend", Stream(Task("Set_Part_Name", null, "\"PartName\":\"Bracket-C\""),
                                                             Task("Set_Alternative_Name", "6f1c2a10-0000-4000-8000-0000000000ff", "\"AlternativeName\":\"X\"")));
                // The third DocumentClosed 1001 marks the end of this failed run.
                host.WaitFor("DocumentClosed 1001", 3);
                Assert.Equal(before, StoredBytes(host, 1001));
                WaitUntil(() => host.Documents.CanOpenDocument());
            }
        }

        [Fact]
        public void Cancel_DuringACalculation_SavesNothing_TellsDocumentClosedOnly_AndShutdownStillFollows()
        {
            using (var host = TestHost.Auto())
            {
                var before = StoredBytes(host, 1001);
                // Resource ids are compared as well as bytes, so an extra resource left by the
                // canceled run would also fail the test.
                var resourcesBefore = Resources(host, 1001).Select(r => r.Id).ToList();
                host.Documents.Calculate(1001, "Bend", Slow(host.Actions("actions-1001.json")));
                var gate = HoldWorker();
                // Cancel arrives while the held worker keeps the calculation from finishing.
                host.Documents.Cancel(1001);
                // Shutdown accepts at once, although the canceled calculation is still pending.
                // The application exits only after the gate opens.
                Assert.True(host.Instance.Shutdown("after cancel"));
                gate.Set();
                Assert.True(host.Application.Exited.WaitOne(20000));
                // A second Cancel after the exit must neither throw nor add a notification.
                host.Documents.Cancel(1001);

                // Only DocumentClosed is sent: a canceled run sends no DocumentUpdated and writes
                // no processing error.
                Assert.Equal(new[] { "DocumentClosed 1001" }, host.Service.Notifications);
                Assert.Null(host.Fab.FindPart(1001).ProcessingError);
                Assert.Equal(before, StoredBytes(host, 1001));
                Assert.Equal(resourcesBefore, Resources(host, 1001).Select(r => r.Id));
            }
        }

        [Fact]
        public void SessionRules_OnePerDocument_CancelLeavesASavedSessionAlone_NoNewSessionOnceShutdownBegan()
        {
            using (var host = TestHost.Auto())
            {
                // The manager is built directly with the automatic part handler, so the test can
                // drive each session step by step.
                var manager = host.CreateSessionManager(facade => new TcAutomaticFabPartHandler(facade), new TcBendInteractionService());
                var saved = manager.CreateSession(1001, Guid.NewGuid(), new CancellationTokenSource());
                // A second session for a document that already has one is refused with
                // ArgumentException.
                Assert.Throws<ArgumentException>(() => manager.CreateSession(1001, Guid.NewGuid(), new CancellationTokenSource()));
                // While any session is open, the manager accepts no new request.
                Assert.False(manager.CanProcessNewRequest());

                // The second argument is null instead of a section id. The action stream comes
                // from the test file.
                saved.Open("test", null, host.Actions("actions-1001.json"));
                saved.RunningTask.Wait();
                saved.Save();
                // Cancel after Save changes nothing: the session is not marked canceled and no
                // DocumentClosed is sent yet.
                saved.Cancel();
                Assert.False(saved.SessionCanceled);
                Assert.Equal(new[] { "DocumentUpdated 1001" }, host.Service.Notifications);
                Assert.Equal("Bracket-B", StoredTtng(host, 1001).WorkResults.GeometryAsDesignedResult.Values["PartName"]);

                var canceled = manager.CreateSession(1003, Guid.NewGuid(), new CancellationTokenSource());
                var frameBefore = StoredBytes(host, 1003);
                canceled.Open("test", null, Stream(Task("Set_Part_Name", null, "\"PartName\":\"Frame-2\"")));
                canceled.RunningTask.Wait();
                // Cancel before Save sends DocumentClosed 1003 at once, and the later Save stores
                // nothing, as the unchanged bytes show.
                canceled.Cancel();
                canceled.Save();
                Assert.True(canceled.SessionCanceled);
                Assert.Equal(new[] { "DocumentUpdated 1001", "DocumentClosed 1003" }, host.Service.Notifications);
                Assert.Equal(frameBefore, StoredBytes(host, 1003));

                // After this call the manager takes no new session, even for a document that has
                // none.
                manager.WaitForAllCalculationsToComplete();
                Assert.Throws<InvalidOperationException>(() => manager.CreateSession(1002, Guid.NewGuid(), new CancellationTokenSource()));
                // Closing the saved session sends its DocumentClosed now. Closing the canceled one
                // adds nothing, because its close was already reported.
                saved.Close();
                canceled.Close();
                Assert.Equal(new[] { "DocumentUpdated 1001", "DocumentClosed 1003", "DocumentClosed 1001" }, host.Service.Notifications);
                Assert.False(manager.IsAnySessionOpen());
                // Even with no session left, the manager still refuses new requests once it has
                // waited for all calculations.
                Assert.False(manager.CanProcessNewRequest());
            }
        }

        [Fact]
        public void LowMemory_AboveTheFreeShareShutsTheWorkerDownAfterThePartCloses_BelowItKeepsRunning()
        {
            // The two hosts differ only in the number passed to TestHost.Auto. With 100 the worker
            // exits once the part has closed; with 1 it keeps serving.
            using (var host = TestHost.Auto(100))
            {
                host.Documents.Calculate(1001, "Bend", host.Actions("actions-1001.json"));
                host.WaitFor("DocumentClosed 1001");
                Assert.True(host.Application.Exited.WaitOne(5000));
                // The exit reason reports available and application memory in MB.
                Assert.Matches(@"Available RAM is \d+ MB, Application RAM is \d+ MB", host.Application.ExitReason);
            }

            using (var host = TestHost.Auto(1))
            {
                host.Documents.Calculate(1001, "Bend", host.Actions("actions-1001.json"));
                host.WaitFor("DocumentClosed 1001");
                // Half a second with no exit is taken as proof that the worker keeps running.
                Assert.False(host.Application.Exited.WaitOne(500));
                Assert.True(host.Documents.CanOpenDocument());
            }
        }

        [Fact]
        public void AutomaticShutdown_WaitsForTheRunningCalculation_ThenTheApplicationExits()
        {
            using (var host = TestHost.Auto())
            {
                host.Documents.Calculate(1001, "Bend", Slow(host.Actions("actions-1001.json")));
                var gate = HoldWorker();
                // Shutdown returns true at once while the calculation is held, and from then on
                // the host accepts no document.
                Assert.True(host.Instance.Shutdown("maintenance"));
                Assert.False(host.Documents.CanOpenDocument());
                // Neither an exit nor a close happens while the run is held.
                Assert.False(host.Application.Exited.WaitOne(300));
                Assert.Equal(0, host.Count("DocumentClosed 1001"));

                gate.Set();
                Assert.True(host.Application.Exited.WaitOne(20000));
                Assert.Equal("maintenance", host.Application.ExitReason);
                // The held run still finishes normally and is saved before the exit.
                Assert.Equal(new[] { "DocumentUpdated 1001", "DocumentClosed 1001" }, host.Service.Notifications);
                Assert.Equal("Bracket-B", StoredTtng(host, 1001).WorkResults.GeometryAsDesignedResult.Values["PartName"]);
                Assert.False(host.Documents.CanOpenDocument());
            }
        }

        /// <summary>
        /// HoldWorker casts this to TcTaskBulletin, so the registered bulletin must be of that type
        /// or the cast throws.
        /// </summary>
        private static TiTaskBulletin Bulletin => TcComponentRegistry.Instance.GetRegisteredComponent<TiTaskBulletin>();

        /// <summary>
        /// Polls every 10 ms and fails the test after 20 seconds.
        /// </summary>
        private static void WaitUntil(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "condition not reached");
                Thread.Sleep(10);
            }
        }

        // A task of the host's own that holds the task framework's single worker (the host is busy) until the gate opens;
        // the running calculation's next task queues behind it.
        private static ManualResetEvent HoldWorker()
        {
            var gate = new ManualResetEvent(false);
            // The task waits on the gate for at most 20 seconds, so a test that never opens it
            // frees the worker after that time instead of hanging.
            new TcTaskFactory((TcTaskBulletin)Bulletin, (id, param) => gate.WaitOne(20000))
                .CreateAndQueueTask(new TcTaskTypeIdentification("Host_Busy"), null);
            return gate;
        }

        // The action stream after 1000 tasks that rename the part: a calculation that takes a moment, so the worker is
        // held while it runs.
        private static string Slow(string actionStream)
        {
            var renames = Enumerable.Range(0, 1000).Select(i => Task("Set_Part_Name", null, "\"PartName\":\"P" + i + "\""));
            // The rename array loses its closing bracket, the given stream loses its opening one,
            // and a comma joins them: "[r0,…,r999]" and "[a,b]" become "[r0,…,r999,a,b]". TrimEnd
            // takes off only the one bracket, because each task ends in '}'.
            return Stream(renames.ToArray()).TrimEnd(']') + "," + actionStream.Trim().Substring(1);
        }

        private static string Stream(params string[] tasks) => "[" + string.Join(",", tasks) + "]";

        /// <summary>
        /// Builds one task object. For example, Task("Set_Part_Name", null, "\"PartName\":\"X\"")
        /// gives {"TaskTypeID":"Set_Part_Name","Parameters":{"PartName":"X"}}, and with an id
        /// "AlternativeId" comes first. Nothing is escaped, so the arguments must already be valid
        /// JSON text.
        /// </summary>
        private static string Task(string type, string alternativeId, string parameters)
        {
            var values = new[] { alternativeId == null ? null : "\"AlternativeId\":\"" + alternativeId + "\"", parameters }.Where(v => v != null);
            return "{\"TaskTypeID\":\"" + type + "\",\"Parameters\":{" + string.Join(",", values) + "}}";
        }

        private static IList<TiFileResourcePackage<TePartFileResourceTypes>> Resources(TestHost host, long partId)
        {
            // The resource list is copied under host.Fab.SyncRoot, so callers work on a list taken
            // in one piece.
            lock (host.Fab.SyncRoot)
            {
                return host.Fab.FindPart(partId).Details.Resources.Cast<TiFileResourcePackage<TePartFileResourceTypes>>().ToList();
            }
        }

        private static byte[] StoredBytes(TestHost host, long partId)
        {
            // The last BendWork or TtngProjectDocument resource is the latest stored document.
            // Last throws when the part has neither.
            var package = Resources(host, partId).Last(r => r.ResourceType == TePartFileResourceTypes.BendWork || r.ResourceType == TePartFileResourceTypes.TtngProjectDocument);
            return host.Fab.ReadResource(package.Id);
        }

        private static TiTtngDocument StoredTtng(TestHost host, long partId)
        {
            // Parsed through the factory, so empty or unreadable bytes fail the test with
            // InvalidDataException.
            return new TcTtngDocumentResourceFactory().OpenTtngFile(StoredBytes(host, partId));
        }
    }
}
