/*
 * Tests a part-loading handler and a save handler against an in-memory test host whose FAB store
 * is seeded with parts 1001 (Bracket), 1002 (Cover, imported from a .dxf), 1003 (the Frame
 * assembly) and 1004. Each test opens an order data session through the order processor, so saving
 * the session goes through the save handler, which is given the load handler. The assertions then
 * read back the store's parts, resources and cut jobs, and count entries in the host's event log
 * by their text. xUnit builds a new instance for each test, so each test starts on a fresh host,
 * which Dispose releases.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using SpaceClaim.Api.V16;
using SpaceClaim.Api.V16.Geometry;
using Valdano.DradaRio.AppFW.DocumentManagement.NestingTemplateResource;
using Valdano.DradaRio.ApplicationDataSessionInfra;
using Valdano.DradaRio.Common.Infrastructure.Exceptions;
using Valdano.DradaRio.Common.ServiceFacadeInterface;
using Valdano.DradaRio.Common.TtngReadWriteImpl;
using Valdano.DradaRio.FabWcfContract;
using Valdano.DradaRio.FadInterface;
using Valdano.DradaRio.FadInterface.PartsLabelling;
using Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.CADCAMService;
using Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.WorkFacade.SaveCloseHandlers;
using Valdano.DradaRio.ValdanoTechnologyInfra.ProcessDataModel;
using Xunit;
using static Valdano.DradaRio.FadInterface.TePartFileResourceTypes;

namespace LanmeVik.Tests
{
    /// <summary>The host's queries on the part handler and the host's save entries of the save handler.</summary>
    public class LoadSaveHandlerTests : IDisposable
    {
        /// <summary>
        /// Id of the second bend alternative of part 1001. The seed data links it to "Alt2.json",
        /// and the tests use it both to look metadata up and to add a calculated alternative.
        /// </summary>
        private static readonly Guid Alt2 = Guid.Parse("6f1c2a10-0000-4000-8000-000000000002");
        /// <summary>
        /// Created per test instance. Its Service receives the part state notifications and its Fab
        /// is the store that every assertion inspects.
        /// </summary>
        private readonly TestHost mHost = TestHost.Auto();
        private readonly TcAutomaticFabPartHandler mLoad;
        private readonly TcSaveToFabHandler mSave;

        // Wired as TcCadCamSessionFactoryBase wires a session's handlers.
        public LoadSaveHandlerTests()
        {
            // One facade factory serves both handlers, so loads and saves go to the same part
            // facade.
            var facades = new TcBendServiceFacadeFactory();
            // A single reporter is shared by the notifier and the save handler. The failure tests
            // build a separate reporter only to format the expected message text.
            var reporter = new TcErrorReporter(null);
            mLoad = new TcAutomaticFabPartHandler(facades.GetPartFacade());
            // The save handler gets the load handler so that a save can use the part state the
            // loads have set up, such as the original TTNG given through SetOriginalFile.
            mSave = new TcSaveToFabHandler(facades.GetPartFacade(), new TcPartStateNotifier(mHost.Service, reporter), reporter, mLoad, facades.GetCutJobFacade());
        }

        /// <summary>
        /// Runs after every test, so temp state in the host does not leak into the next test.
        /// </summary>
        public void Dispose() => mHost.Dispose();

        [Fact]
        public void LoadQueries_AnswerFromTheFabPart_AndTheOrderSessionHandsThemOn()
        {
            // Opening the session loads part 1001. Its mapping and labelling values come from the
            // FAB part and are passed on by the session.
            var session = Session(1001, "Bracket");
            var mapping = session.GetMappingAttributes();
            Assert.Equal(new[] { "left and right hand", "Nordwerk GmbH", "mkeller" }, new[] { mapping.Comment, mapping.CustomerName, mapping.PartLastModifiedBy });
            var labelling = session.GetPartLabellingData();
            Assert.Equal(new object[] { "Std-Label", TePartsLabellingAlignment.Automatic }, new object[] { labelling.Template.Name, labelling.Alignment });

            // Bracket's original file has a .geo extension, so it is returned as a geo file with
            // the seeded bytes unchanged.
            var geo = mLoad.GetOriginalGeoFile(1001);
            Assert.Equal(new object[] { "Bracket", ".geo" }, new object[] { geo.Name, geo.Extension });
            Assert.Equal(Seed("1001/Bracket.geo"), geo.Stream);
            Assert.True(mLoad.IsImportDataAvailable(1001));
            Assert.Equal("Flange 3 shorter than minimum", mLoad.GetDesignPart(1001).Problems.Items.Single());
            // The revision is taken from the stored part. Parts without one report 0 (see the next
            // test).
            Assert.Equal(3, mLoad.GetRevisionNumber(1001));
            Assert.Equal(new[] { "Alt 1", "Alt 2" }, mLoad.GetBendSolutionNames(1001));
            // Metadata is looked up by alternative id, and the resource is named after the
            // alternative ("Alt2") rather than its display name ("Alt 2").
            var meta = mLoad.GetBendMetaData(1001, Alt2);
            Assert.Equal(new object[] { "Alt2", ".json" }, new object[] { meta.Name, meta.Extension });
            Assert.Equal(Seed("1001/Alt2.json"), meta.Stream);

            // Only 1003 stores an assembly structure, and only an assembly lists sub parts. A
            // plain part gives an empty list, not null.
            Assert.Equal(new[] { true, false }, new[] { mLoad.IsAssembly(1003), mLoad.IsAssembly(1001) });
            Assert.Equal(new[] { "Frame-Side", "Frame-Top" }, mLoad.GetSubParts(1003).Select(p => p.Name));
            Assert.Empty(mLoad.GetSubParts(1001));

            // GetPartFromFab reads the part's TTNG (its project document as stored) but leaves Part as it is.
            mLoad.LoadTTNGFileFromFab(1002);
            // Returns the stored bytes exactly as seeded, with no reserialisation.
            Assert.Equal(Seed("1003/Frame.ttng"), mLoad.GetPartFromFab(1003));
            Assert.Equal("Bracket", Ttng(mLoad.GetPartFromFab(1001)).WorkPart.Name);
            Assert.Equal("Cover", mLoad.PartName);
        }

        [Fact]
        public void LoadQueries_UnknownIdsAndNonGeoExtensions()
        {
            // 1002's original file is a .dxf: not a geo file, but available and loadable with its name.
            Assert.Null(mLoad.GetOriginalGeoFile(1002));
            // Import data counts as available for any original file, not only for .geo files.
            Assert.True(mLoad.IsImportDataAvailable(1002));
            Assert.Equal(Seed("1002/Cover.dxf"), mLoad.LoadOriginalFile(1002).Stream);
            Assert.Equal("Cover.dxf", mLoad.GetOriginalFileName(1002));
            // 1002 exists but has no revision and no bend solutions, so the defaults are 0 and an
            // empty list.
            Assert.Equal(0, mLoad.GetRevisionNumber(1002));
            Assert.Empty(mLoad.GetBendSolutionNames(1002));
            Assert.Equal(string.Empty, mLoad.GetMappingAttributes(1002).CustomerName);
            // A known part with an unknown alternative id gives null, the same as an unknown part.
            Assert.Null(mLoad.GetBendMetaData(1001, Guid.NewGuid()));
            // The assembly has no original import file.
            Assert.False(mLoad.IsImportDataAvailable(1003));

            // For the unknown id 9999, the object-returning queries give null, the counts give 0,
            // the lists come back empty, and the mapping attributes are empty strings.
            Assert.Null(mLoad.GetOriginalGeoFile(9999));
            Assert.False(mLoad.IsImportDataAvailable(9999));
            Assert.Null(mLoad.LoadOriginalFile(9999));
            Assert.Null(mLoad.GetOriginalFileName(9999));
            Assert.Null(mLoad.GetPartLabellingData(9999));
            Assert.Null(mLoad.GetDesignPart(9999));
            Assert.Equal(0, mLoad.GetRevisionNumber(9999));
            Assert.Empty(mLoad.GetBendSolutionNames(9999));
            Assert.Null(mLoad.GetBendMetaData(9999, Alt2));
            var mapping = mLoad.GetMappingAttributes(9999);
            Assert.Equal(new[] { "", "", "" }, new[] { mapping.Comment, mapping.CustomerName, mapping.PartLastModifiedBy });
        }

        [Fact]
        public void SaveDocument_3DPart_WritesTtngMetadataFormMesh_AndAttachesTheImportedFileOnce()
        {
            var session = Session(1001, "Bracket");
            // Gives the save the part's TTNG as loaded before any edits. The save writes the
            // changed document back as the BendWork resource.
            mSave.SetOriginalFile(mLoad.LoadTTNGFileFromFab(1001));
            // A unique temp file name, so that tests running in parallel do not share the import
            // file.
            string step = Path.Combine(Path.GetTempPath(), "bracket-" + Guid.NewGuid().ToString("N") + ".step");
            File.WriteAllText(step, "STEP v1");
            var model = session.Model;
            model.Geometry = TcOrderModel.GeometryImported;
            model.ImportedFilePath = step;
            model.ImportFileName = Path.GetFileName(step);
            model.ImportedContent = Encoding.UTF8.GetBytes("STEP v1");
            // A calculated revision of 4 on machine Press-B. This is what makes the form mesh
            // archive hold "Press-B 4" and the metadata JSON mention the machine.
            model.Alternatives.Add(new TcAlternativeModel { Id = Alt2, Name = "Alt 2", Machine = "Press-B", CalculatedRevision = 4 });

            // A single save writes four resources: the TTNG, the bend metadata, the form mesh and
            // the imported file as a technology file.
            session.Save(session.SolutionDocument);
            TcPart part = mHost.Fab.FindPart(1001);
            var ttng = Ttng(Resource(part, BendWork, "Bracket.ttng"));
            Assert.Equal("Press-B", ttng.WorkResults.AlternativeResults.Single(r => r.Id == Alt2).Values["Machine"]);
            Assert.Contains("\"Press-B\"", Text(Resource(part, BendMetaData, "Bracket.json")));
            Assert.Contains("Press-B 4", Text(Resource(part, FormMeshData, "Bracket_FORM_MESH.zip")));
            Assert.Equal("STEP v1", Text(Resource(part, TechnologyFile, Path.GetFileName(step))));
            // After upload the import path is cleared. This is what stops the next save from
            // sending the file again, even after it changes on disk.
            Assert.Equal(new object[] { "", Path.GetFileName(step) }, new object[] { model.ImportedFilePath, model.ImportPartName });
            // Each save of a document is announced to the host once.
            Assert.Equal(1, mHost.Count("DocumentUpdated 1001"));

            // A second save: no calculated alternative removes the form mesh; the imported file is not sent again.
            File.WriteAllText(step, "STEP v2");
            // With no alternative left carrying a calculated revision, the next save deletes the
            // FormMeshData resource instead of writing an empty one.
            model.Alternatives[0].CalculatedRevision = null;
            session.Save(session.SolutionDocument);
            part = mHost.Fab.FindPart(1001);
            Assert.DoesNotContain(part.Details.Resources, r => r.ResourceType == FormMeshData);
            // Still v1: the cleared import path means the rewritten v2 file is never read.
            Assert.Equal("STEP v1", Text(Resource(part, TechnologyFile, Path.GetFileName(step))));
            File.Delete(step);
        }

        [Fact]
        public void SaveDocument_Valid2DPart_IsUploadedAsGeoAndImported()
        {
            var session = Session(1002, "Cover");
            // A 2D import. The .dxf content is wrapped into a .geo file instead of being stored as
            // it is.
            session.Model.Geometry = TcOrderModel.GeometryImported;
            session.Model.ImportFileName = "Cover.dxf";
            session.Model.ImportedContent = Seed("1002/Cover.dxf");

            session.Save(session.SolutionDocument);
            TcPart part = mHost.Fab.FindPart(1002);
            string geo = Text(Resource(part, TechnologyFile, "Cover.geo"));
            // The geo file is a "#GEO" header followed by the original .dxf bytes.
            Assert.StartsWith("#GEO", geo);
            Assert.EndsWith(Text(Seed("1002/Cover.dxf")), geo);
            Assert.Equal("Cover.geo", part.ImportedGeometry);
            // No TTNG is written for a 2D part, unlike the 3D save.
            Assert.DoesNotContain(part.Details.Resources, r => r.ResourceType == BendWork);
            Assert.Equal(1, mHost.Count("DocumentUpdated 1002"));
        }

        [Fact]
        public void SaveLayoutAndCreateParts_CreateNewParts_ReuseKnownOnes_SkipThoseWaitingForCalculation()
        {
            var session = Session(1001, "Bracket");
            session.Model.Geometry = TcOrderModel.GeometryDrawNew;
            var sheet = new Part();
            // The arguments after the name are the FAB id (null means new), the x and y placement,
            // and the raw material id.
            var fresh = Info(sheet, "Lid", null, 0, 0, 2);
            var known = Info(sheet, "Cover-2D", "1002", 0, 0, 1);
            known.Is2DFile = true;
            // 1004 is a part that is still waiting for calculation. It has an id but must not be
            // overwritten.
            var waiting = Info(sheet, "Side", "1004", 0, 0, 1);
            var partsBefore = mHost.Fab.Parts.Count;
            mSave.SaveLayout(session.SolutionDocument, new Collection<TcPartInfo> { fresh, known, waiting }, session);
            // Only "Lid" creates a FAB part. 1002 is reused and 1004 is skipped.
            Assert.Equal(partsBefore + 1, mHost.Fab.Parts.Count);

            TcPart bracket = mHost.Fab.FindPart(1001), lid = mHost.Fab.FindPart(Id(fresh)), cover = mHost.Fab.FindPart(1002);
            Assert.Equal("Bracket", Ttng(Resource(bracket, BendWork, "Bracket.ttng")).WorkPart.Name);
            // A new part takes its description from the name and its raw material from the part
            // info, and is queued for the server's import work ("ImportPartImportFile").
            Assert.Equal(new object[] { "Lid", 2L, "ImportPartImportFile" }, new object[] { lid.Description, lid.DesignPresetting.RawMaterial.Id, lid.AutoWork.Single() });
            Assert.Equal(fresh.Geometry, Resource(lid, TechnologyFile, "Lid.geo"));
            // The reused part keeps its id but gets the new description and a .geo named after it.
            Assert.Equal(new object[] { "Cover-2D", "Cover-2D.geo", "1002" }, new object[] { cover.Description, cover.ImportedGeometry, Id(known).ToString() });
            // The skipped part still has no resources, and its component keeps its old id.
            Assert.Empty(mHost.Fab.FindPart(1004).Details.Resources);
            Assert.Equal(1004, Id(waiting));
            // The host is sent to the session's part with the new and updated parts listed. The
            // skipped 1004 is left out, and 1002 appears under its part name "Cover", not its new
            // description.
            Assert.Equal(1, mHost.Count($"NavigateTo 1001 None [{lid.Name}, Cover]"));

            // CreateParts sends the parts as .scdoc for the server's import.
            var drawn = Info(sheet, "Hinge", null, 0, 0, 1);
            // Unlike SaveLayout, this uploads the raw geometry under a .scdoc name, so the server
            // does the import.
            mSave.CreateParts(new[] { drawn }, session);
            TcPart hinge = mHost.Fab.FindPart(Id(drawn));
            Assert.Equal(drawn.Geometry, Resource(hinge, TechnologyFile, "Hinge.scdoc"));
            Assert.Equal("ImportPartImportFile", hinge.AutoWork.Single());
        }

        [Fact]
        public void SaveAssembly_CreatesMissingSubParts_WithTheirFabId_AndDuplicateNamesFailAsSaveException()
        {
            var session = Session(1003, "Frame");
            session.Model.Geometry = TcOrderModel.GeometryDrawNew;
            var root = new Part();
            // "Frame-Side.scdoc" matches the existing sub part Frame-Side once the extension is
            // removed, so no part is created for it.
            var side = Info(root, "Frame-Side.scdoc", null, 0, 0, 1);
            var bottom = Info(root, "Frame-Bottom.scdoc", null, 0, 0, 1);
            byte[] xml = Encoding.UTF8.GetBytes("<Assembly/>");
            // The save stores the given structure XML as it is and writes the assembly's TTNG.
            mSave.SaveAssembly(session.SolutionDocument, new Collection<TcPartInfo> { side, bottom }, xml, session);

            TcPart frame = mHost.Fab.FindPart(1003);
            Assert.Equal(xml, frame.AssemblyStructure);
            Assert.Equal("Frame", Ttng(Resource(frame, BendWork, "Frame.ttng")).WorkPart.Name);
            // Existing sub parts keep their order, and the newly created "Frame-Bottom" is added
            // at the end.
            Assert.Equal(new[] { "Frame-Side", "Frame-Top", "Frame-Bottom" }, frame.Details.SubParts.Select(s => s.Part.Name));
            Assert.Equal(frame.Details.SubParts.Last().Part.Id, Id(bottom));
            // Only newly created sub parts get a PartFabId written onto their component.
            Assert.False(side.PartComponent.TryGetTextAttribute("PartFabId", out _));
            Assert.Equal(bottom.Geometry, Resource(mHost.Fab.FindPart(Id(bottom)), TechnologyFile, "Frame-Bottom.scdoc"));

            // Two sub parts with the same name. The resulting ArgumentException is wrapped, not
            // passed on unchanged.
            var twice = new Collection<TcPartInfo> { Info(root, "Rail", null, 0, 0, 1), Info(root, "Rail", null, 0, 0, 1) };
            var error = Assert.Throws<TcSaveException>(() => mSave.SaveAssembly(session.SolutionDocument, twice, xml, session));
            Assert.IsType<ArgumentException>(error.InnerException);
            // The exception message is the reporter's formatted text for the inner exception, so
            // callers can show it directly.
            Assert.Equal(new TcErrorReporter(null).FormatError(error.InnerException), error.Message);
        }

        [Fact]
        public void SaveIdentifiedParts_WritesNewPartsAndTheirCopiesAsPositions_IntoANewCutJobTemplate()
        {
            var session = Session(1001, "Bracket");
            var sheet = new Part();
            // A at (0.2, 0.1) with raw material 1, B at (1.0, 0.5) with 2, and C, which is known
            // as 1002, at (0.05, 0.3).
            var a = Info(sheet, "A", null, 0.2, 0.1, 1);
            var b = Info(sheet, "B", null, 1.0, 0.5, 2);
            var c = Info(sheet, "C", "1002", 0.05, 0.3, 1);
            // Copies of A: turned by 90 degrees, and flipped over (mirrored) and turned by 90 degrees.
            new Component(sheet, a.PartComponent.Template) { Placement = Matrix.CreateTranslation(Vector.Create(0.8, 0.1, 0)) * Matrix.CreateRotation(Direction.DirZ, Math.PI / 2) };
            // The frame's axes are X = (0, -1) and Y = (-1, 0). This is a left-handed frame, so
            // the copy is mirrored and also turned.
            new Component(sheet, a.PartComponent.Template) { Placement = Matrix.CreateMapping(Frame.Create(Point.Create(0.5, 0.6, 0), Direction.Create(0, -1, 0), Direction.Create(-1, 0, 0))) };
            // The copies have no PartInfo of their own. They are found as extra components of A's
            // template on the same sheet.
            mSave.SaveIdentifiedParts(new[] { a, b, c }, session);

            TcPart partA = mHost.Fab.FindPart(Id(a)), partB = mHost.Fab.FindPart(Id(b));
            Assert.Equal(new object[] { "A", "A.geo", 1L }, new object[] { partA.Description, partA.ImportedGeometry, partA.DesignPresetting.RawMaterial.Id });
            Assert.Equal(new object[] { "B.geo", "C.geo" }, new object[] { partB.ImportedGeometry, mHost.Fab.FindPart(1002).ImportedGeometry });
            // C's .geo is stored once: the update after the import keeps the id the first update gave it.
            long geoC = mHost.Fab.FindPart(1002).Details.Resources.Single(r => r.ResourceType == TechnologyFile).Id;
            // The resource just before C's .geo is not another copy of it, so the update after the
            // import reused the stored file instead of adding a second one.
            Assert.NotEqual("C.geo", mHost.Fab.GetResource(geoC - 1).FilePath);
            Assert.Equal(1, mHost.Count($"NavigateTo 1001 None [{partA.Name}, {partB.Name}, Cover]"));

            // The new cut job template is named and described after the session's part.
            var job = mHost.Fab.CutJobs.Single(j => j.Name == "Bracket");
            Assert.Equal(new object[] { "Bracket", 2L, "IMPORT_ACTION" }, new object[] { job.Description, job.RawMaterial.Id, job.AutoWork.Single() });
            var layout = JsonConvert.DeserializeObject<TcNestingTemplateResource>(Text(
                mHost.Fab.ReadResource(job.Details.CutJobSolution.SheetOrders.Single().Sheet.Resources.Single().Id)));
            // The layout's lower left corner is (0.05, 0.1) (C and A); its upper right (1.3, 0.7) is B's far corner.
            Assert.Equal(new[] { 1250.0, 600.0 }, new[] { layout.rawSheet.sizeX, layout.rawSheet.sizeY });
            // Each tuple holds part id, x and y in millimetres from the lower left corner,
            // mirrored, and angle in degrees. For example, A at (0.2, 0.1) minus (0.05, 0.1) gives
            // 0.15 m = 150 mm in x and 0 in y. B at (1.0, 0.5) gives (950, 400). C adds to the
            // bounds but has no position.
            var expected = new[] { (Id(a), 150.0, 0.0, false, 0.0), (Id(a), 750.0, 0.0, false, 90.0), (Id(a), 450.0, 500.0, true, 90.0), (Id(b), 950.0, 400.0, false, 0.0) };
            Assert.Equal(expected.Length, layout.partPositions.Count);
            foreach (var (p, e) in layout.partPositions.Zip(expected, (p, e) => (p, e)))
            {
                Assert.Equal(new object[] { e.Item1, e.Item4 }, new object[] { p.partFabId, p.mirrored });
                // Values are rounded to six places, because floating-point rotation leaves small
                // residues.
                Assert.Equal(new[] { e.Item2, e.Item3, e.Item5 }, new[] { p.positionX, p.positionY, p.angleDeg }.Select(v => Math.Round(v, 6)));
            }
        }

        [Fact]
        public void SaveIdentifiedParts_KnownTemplateIsOnlyReported_AndRawMaterialFallsBackToTheFirstPart()
        {
            // Adds two extra parts to the store. The session for 1100 is opened on a name that the
            // save treats as an existing template.
            mHost.Fab.AddPart("Standard sheet layout", 1100);
            mHost.Fab.AddPart("Sheet-B", 1101);
            var jobs = mHost.Fab.CutJobs.Count;
            var status = new StringWriter();
            var stderr = Console.Error;
            // The report is written to standard error. It is redirected here, and the finally
            // block restores it even if the save throws, so other tests are not affected.
            Console.SetError(status);
            try
            {
                mSave.SaveIdentifiedParts(new[] { Info(new Part(), "D", null, 0, 0, 2) }, Session(1100, "Standard sheet layout"));
            }
            finally
            {
                Console.SetError(stderr);
            }

            // The known template only produces the report. No cut job is added.
            Assert.Equal(jobs, mHost.Fab.CutJobs.Count);
            Assert.Contains("[23311204: Standard sheet layout]", status.ToString());

            mSave.SaveIdentifiedParts(new[] { Info(new Part(), "E", null, 0, 0, 2) }, Session(1101, "Sheet-B"));
            // When no template is known, the cut job is created and its raw material is 2, the raw
            // material of the only part E.
            Assert.Equal(2L, mHost.Fab.CutJobs.Single(j => j.Name == "Sheet-B").RawMaterial.Id);
        }

        [Fact]
        public void FailedSaveBecomesSaveExceptionWithReporterText()
        {
            var unknown = Session(4242, "Ghost");
            unknown.Model.Geometry = TcOrderModel.GeometryDrawNew;
            // Part 4242 does not exist in the store, so saving draws new geometry against a
            // missing part and fails.
            var error = Assert.Throws<TcSaveException>(() => unknown.Save(unknown.SolutionDocument));
            Assert.Equal(new TcErrorReporter(null).FormatError(error.InnerException), error.Message);
        }

        // The order data session the host opens for a FAB part, as the input processors do.
        private TcOrderDataSession Session(long id, string name)
        {
            // Each session gets a new order id and its own close handler. The load and save
            // handlers are the ones shared by the test.
            return new TcOrderProcessor(mLoad, mSave, new TcCloseHandler()).CreateOrderDataSessionOnUIThread(new TcOrderInfo(Guid.NewGuid()), id, name);
        }

        // A part placed at (x, y): a template with a coordinate system and a 0.2 x 0.1 outline (B 0.3 x 0.2, C 0.1 x 0.1);
        // new parts ask for the nesting template.
        private static TcPartInfo Info(Part parent, string name, string fabId, double x, double y, long rawMaterial)
        {
            // Each template is a new part in the parent's document, so copies made with the same
            // template count as the same part.
            var template = new Part(parent.Document, name);
            CoordinateSystem.Create(template, "origin", Frame.World);
            // The outline is a single segment from the origin. Its far point sets the part's
            // extent: B (0.3, 0.2), C (0.1, 0.1), all others (0.2, 0.1).
            DesignCurve.Create(template, CurveSegment.Create(Point.Origin, name == "B" ? Point.Create(0.3, 0.2, 0) : Point.Create(name == "C" ? 0.1 : 0.2, 0.1, 0)));
            var component = new Component(parent, template) { Placement = Matrix.CreateTranslation(Vector.Create(x, y, 0)) };
            if (fabId != null)
            {
                // Setting the attribute marks the part as already known in FAB. Parts without it
                // are created by the save, which then writes the attribute.
                component.SetTextAttribute("PartFabId", fabId);
            }

            return new TcPartInfo { Name = name, Geometry = Encoding.UTF8.GetBytes("geometry of " + name), PartComponent = component,
                RawMaterialInfo = new TcRawMaterial { Id = rawMaterial }, IsToExtractTemplate = fabId == null };
        }

        private static long Id(TcPartInfo info)
        {
            // Fails the test if the save has not written a FAB id onto the component. Otherwise it
            // parses the id as a long.
            Assert.True(info.PartComponent.TryGetTextAttribute("PartFabId", out string id));
            return long.Parse(id);
        }

        private static string Text(byte[] bytes) => Encoding.UTF8.GetString(bytes);

        /// <summary>
        /// Parses TTNG bytes into a document, so tests can check the saved work part and results.
        /// </summary>
        private static Valdano.DradaRio.Common.TtngReadWriteInterface.TiTtngDocument Ttng(byte[] bytes) => new TcTtngDocumentResourceFactory().OpenTtngFile(bytes);

        /// <summary>
        /// Reads a seed file from the host's seed folder, which holds the data the fake FAB store
        /// starts with.
        /// </summary>
        private byte[] Seed(string file) => File.ReadAllBytes(Path.Combine(mHost.SeedFolder, file));

        // The bytes of the part's only resource of this type, which must have this file name.
        private byte[] Resource(TcPart part, TePartFileResourceTypes type, string file)
        {
            // Single fails when the part has no resource or several resources of this type. This
            // makes the helper check uniqueness as well.
            var package = part.Details.Resources.Single(r => r.ResourceType == type);
            Assert.Equal(file, package.FilePath);
            // Resource content is stored apart from the part details and read by resource id.
            return mHost.Fab.ReadResource(package.Id);
        }
    }
}
