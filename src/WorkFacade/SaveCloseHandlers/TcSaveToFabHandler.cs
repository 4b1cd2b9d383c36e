/*
 * Saves design data from a solution document to parts on the Fab server and links each design
 * component to its server part. The public overrides build a TTNG document when needed (validated
 * unless AutoMode is set, then synced) and pass it to private helpers. Those helpers load the
 * server part, swap in file resource packages, update the part through TiPartFacade and tell
 * TcPartStateNotifier. Design components are tied to server parts by their "PartFabId" text
 * attribute, which decides between update and create and is written back after a create. The
 * CODE_ANALYSIS symbol keeps the SuppressMessage attributes below, since that attribute is
 * conditional on it.
 */
#define CODE_ANALYSIS

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Valdano.DradaRio.AppFW.BaseFramework.ApplicationSettings;
using Valdano.DradaRio.AppFW.DocumentManagement;
using Valdano.DradaRio.AppFW.DocumentManagement.NestingTemplateResource;
using Valdano.DradaRio.AppFW.MVVM.ViewModel;
using Valdano.DradaRio.AppFW.PersistenceUtility;
using Valdano.DradaRio.ApplicationDataSessionInfra;
using Valdano.DradaRio.Common.Infrastructure.IO;
using Valdano.DradaRio.Common.Infrastructure.Logging;
using Valdano.DradaRio.Common.Infrastructure.Logging.Extensions;
using Valdano.DradaRio.Common.InfrastructureInterface.Exceptions;
using Valdano.DradaRio.Common.ServiceFacadeInterface;
using Valdano.DradaRio.Common.TtngDocumentUtility;
using Valdano.DradaRio.Common.TtngDocumentUtility.TaskGenerator.Strategies;
using Valdano.DradaRio.Common.TtngReadWriteImpl;
using Valdano.DradaRio.Common.TtngReadWriteInterface;
using Valdano.DradaRio.FabWcfContract;
using Valdano.DradaRio.FabWcfContract.Cut;
using Valdano.DradaRio.FadInterface;
using Valdano.DradaRio.FadInterface.Bend;
using Valdano.DradaRio.FadInterface.Cut;
using Valdano.DradaRio.ProcessDataModel;
using Valdano.DradaRio.CoreComponents.Interface.PDMManager;
using Valdano.DradaRio.SystemFW;
using Valdano.DradaRio.SystemFW.Helper;
using Valdano.DradaRio.TechnologyUtility;
using Valdano.DradaRio.ValdanoTechnologyInfra.ProcessDataModel;
using Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.CADCAMService;
using Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.WorkFacade.Exceptions;
using SpaceClaim.Api.V16;
using SpaceClaim.Api.V16.Geometry;
using TiRawMaterialInfo = Valdano.DradaRio.Common.ServiceFacadeUtilityInterface.MaterialLibrary.TiRawMaterialInfo;


namespace Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.WorkFacade.SaveCloseHandlers
{
    /// <summary>
    /// Class containing methods for handling events when data is to be saved from DradaRio Design.
    /// </summary>
    internal sealed class TcSaveToFabHandler : TcSaveHandler, TiLoggerMixin
    {
        /// <summary>
        /// Server-side part access: load, create, update, import geometry and run auto-work tasks.
        /// </summary>
        private readonly TiPartFacade mPartFacade;
        /// <summary>
        /// Cut job access, used only to look up, create and activate nesting (cut job) templates.
        /// </summary>
        private readonly TiCutJobFacade mCutJobFacade;
        /// <summary>
        /// Receives NotifyPartUpdated and NotifyNavigateTo after a save has reached the server.
        /// </summary>
        private readonly TcPartStateNotifier mPartStateNotifier;
        /// <summary>
        /// Turns a caught exception into the message carried by the rethrown TcSaveException.
        /// </summary>
        private readonly TiErrorReporter mErrorReporter;
        /// <summary>
        /// Gets the final server part after each update, so later work sees the saved state.
        /// </summary>
        private readonly TcFabPartHandler mFabPartHandler;

        /// <summary>
        /// Initializes a new instance of the <see cref="TcSaveToFabHandler"/> class.
        /// </summary>
        /// <param name="partFacade"> Part Facade.</param>
        /// <param name="partStateNotifier"> Notifier part state.</param>
        /// <param name="errorReporter">
        /// An <see cref="TiErrorReporter"/> instance.
        /// </param>
        public TcSaveToFabHandler(TiPartFacade partFacade, TcPartStateNotifier partStateNotifier, TiErrorReporter errorReporter, TcFabPartHandler fabPartHandler, TiCutJobFacade cutJobFacade)
        {
            // No null checks are made, so a null collaborator only fails at its first use in a
            // save path.
            mPartFacade = partFacade;
            mPartStateNotifier = partStateNotifier;
            mErrorReporter = errorReporter;
            mFabPartHandler = fabPartHandler;
            mCutJobFacade = cutJobFacade;
        }

        /// <summary>
        /// Gets the log manager.
        /// </summary>
        public TiLogManager LogManager
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Create new Parts.
        /// </summary>
        /// <param name="parts">List of part information items to be saved.</param>
        /// <param name="orderDataSession">The <see cref="TcOrderDataSession"/> instance.</param>
        public override void CreateParts(ICollection<TcPartInfo> parts, TcOrderDataSession orderDataSession)
        {
            // Uses no TTNG stream and the ".scdoc" extension, so the document's own part is left
            // alone and each part is uploaded as a .scdoc file and imported by an auto-work task.
            this.CreateParts(orderDataSession.DocumentId, parts);
        }

        /// <summary>
        /// Save identified parts which were not created by NewPart.
        /// </summary>
        /// <param name="parts">List of part information items to be saved.</param>
        /// <param name="orderDataSession">The <see cref="TcOrderDataSession"/> instance.</param>
        public override void SaveIdentifiedParts(ICollection<TcPartInfo> parts, TcOrderDataSession orderDataSession)
        {
            // Goes to the two-argument overload, which handles .geo parts, records part positions
            // and may build a nesting template.
            this.SaveMultipleParts(orderDataSession.DocumentId, parts);
        }

        /// <summary>
        /// Saves a solution document.
        /// </summary>
        /// <param name="solutionDocument">The solution document to be saved.</param>
        /// <param name="parts">The parts.</param>
        /// <param name="orderDataSession">The <see cref="TcOrderDataSession"/> instance.</param>
        public override void SaveLayout(TiSolutionDocument solutionDocument, Collection<TcPartInfo> parts, TcOrderDataSession orderDataSession)
        {
            // Only the synced TTNG bytes (Item1) are used; the second stream is dropped and the
            // parts are uploaded with a ".geo" extension.
            System.Tuple<byte[], Stream> ttngDocumentStreamAndGlobalData = this.CreateTtngDocument(solutionDocument, orderDataSession.GetRootPartUri());
            this.SaveLayout(orderDataSession.DocumentId, ttngDocumentStreamAndGlobalData.Item1, parts);
        }

        /// <summary>
        /// Saves a solution document.
        /// </summary>
        /// <param name="solutionDocument">The solution document to be saved.</param>
        /// <param name="orderDataSession">The <see cref="TcOrderDataSession"/> instance.</param>
        public override void SaveDocument(TiSolutionDocument solutionDocument, TcOrderDataSession orderDataSession)
        {
            // Sends one part document to the server. Any imported source file is picked up once
            // and embedded, and bend metadata is attached for a valid CAD part. The part then goes
            // either down the 2D .geo path or the TTNG path, and report files are removed
            // afterwards if the setting asks for it.
            TcDesignedPart designedPart = this.GetDesignedPart(solutionDocument);
            Stream importedFileData = null;
            string importedPartFilePath = designedPart.ImportedFilePath;
            // Taken before ImportedFilePath is cleared below, so the embedded file keeps its
            // original file name.
            string partName = Path.GetFileName(designedPart.ImportedFilePath);

            if (!string.IsNullOrEmpty(importedPartFilePath))
            {
                // Assemblies with externalized components don't get the source file embedded; only
                // status 23310011 is reported.
                if (designedPart.AssemblyAspect == null || !designedPart.AssemblyAspect.HasExternalizeComponents)
                {
                    importedFileData = TcPersistenceClientHelper.GetImportedFileData(designedPart.ImportedFilePath);
                    // A missing file is reported but doesn't stop the save; ImportPartName then
                    // becomes empty.
                    if (importedFileData == null)
                    {
                        TcMessageUtility.ReportStatus(23310012, TeMessageType.Information);
                    }

                    // The designed part is changed only between GetWritableObjectNode and
                    // ReleaseNode, and the node is released once the two attributes are set.
                    var pdmManager = TcComponentRegistry.Instance.GetRegisteredComponent<TiPDMManager>();
                    TiWritableObjectNode node = pdmManager.GetWritableObjectNode(designedPart);
                    designedPart.ImportPartName = importedFileData != null ? partName : string.Empty;
                    // Clearing the path makes the check above fail on the next save, so the source
                    // file is embedded only once.
                    designedPart.ImportedFilePath = string.Empty;
                    pdmManager.ReleaseNode(node);
                }
                else
                {
                    TcMessageUtility.ReportStatus(23310011, TeMessageType.Information);
                }
            }

            Stream bendMetadata = null;
            TcCADPart cadPart = this.GetCadPart(solutionDocument);
            // Bend metadata is built only for a valid CAD part; otherwise null goes on and
            // SavePart adds no BendMetaData resource.
            if (cadPart != null && cadPart.IsValid)
            {
                bendMetadata = this.CreateBendMetadata(cadPart);
            }

            // A pure 2D, non-assembly, non-deleted component with valid import geometry is saved
            // as a .geo file. The bend metadata and imported file read above are not used on that
            // path.
            if (cadPart?.Component != null && !cadPart.Component.IsDeleted && cadPart.Component.HasOnly2DGeometry && !cadPart.Component.IsAssembly && cadPart.CadPartGeometry.HasValidImportGeometry())
            {
                System.IO.MemoryStream geo = this.GetGeoDocumentStream(solutionDocument, orderDataSession.GetRootPartUri());
                this.Save2DPart(orderDataSession.DocumentId, geo);
            }
            else
            {
                var ttngDocumentStreamAndGlobalData = this.CreateTtngDocument(solutionDocument, orderDataSession.GetRootPartUri());
                // Item2 of the tuple is passed on as form mesh data, which SavePart adds or
                // removes.
                this.SavePart(orderDataSession.DocumentId, ttngDocumentStreamAndGlobalData.Item1, bendMetadata, ttngDocumentStreamAndGlobalData.Item2, importedFileData, partName);
            }

            // The document id is used as the directory name to search for under the archive
            // folder.
            this.PostSaveHandler(orderDataSession.DocumentId.ToString());
            // Reached only if no exception was thrown, since the save helpers rethrow as
            // TcSaveException.
            TcMessageUtility.ReportStatus(23310005, TeMessageType.Success);
        }

        /// <summary>
        /// Registers a nesting layout JSON file as a new cut job template unless a job with that
        /// name already exists. A job counts as existing when its Name, or else its Description,
        /// equals the template name.
        /// </summary>
        private void CreateCutJobTemplate(string nestingResourceFilePath, string nestingTemplateName, TiRawMaterial rawMaterial)
        {
            TiCutJob templateforSp = null;
            var cutJobs = this.mCutJobFacade.Get().ToList();
            if (cutJobs.Any(job => !string.IsNullOrEmpty(job.Name) && (job.Name.Equals(nestingTemplateName) || (!string.IsNullOrEmpty(job.Description) && job.Description.Equals(nestingTemplateName)))))
            {
                // A Name match wins over a Description match: with job A described "T1" and job B
                // named "T1", B is chosen.
                templateforSp = cutJobs.FirstOrDefault(job => !string.IsNullOrEmpty(job.Name) && job.Name.Equals(nestingTemplateName))
                    ?? cutJobs.FirstOrDefault(job => !string.IsNullOrEmpty(job.Description) && job.Description.Equals(nestingTemplateName));
            }

            if (templateforSp == null)
            {
                // Name and Description both get the template name, so this template is found by
                // either lookup on a later save.
                templateforSp = this.mCutJobFacade.CreateTemplate();
                templateforSp.Name = nestingTemplateName;
                templateforSp.Description = nestingTemplateName;
                if (rawMaterial != null)
                {
                    // With no raw material, the template keeps whatever raw material
                    // CreateTemplate gave it.
                    templateforSp.RawMaterial = rawMaterial;
                }

                // The template gets one sheet order whose single sheet is used once and carries
                // the JSON file as its CutSheetLayout resource.
                TiCutSheetOrder cutSheetOrder = this.mCutJobFacade.CutEntityFactory.CreateCutSheetOrder();
                TiCutSheet cutSheet = this.mCutJobFacade.CutEntityFactory.CreateCutSheet();
                cutSheetOrder.Sheet = cutSheet;

                TcCutSheetFileResourcePackage cutSpResource = this.mCutJobFacade.CutEntityFactory.CreateCutSheetFileResourcePackage();
                // Only the file name is stored; the file content goes in Stream.
                cutSpResource.FilePath = Path.GetFileName(nestingResourceFilePath);
                cutSpResource.Stream = TcFileProcessor.FileToStream(nestingResourceFilePath).GetBuffer();
                cutSpResource.ResourceType = TeCutSheetFileResourceTypes.CutSheetLayout;
                cutSheetOrder.SheetRepetition = 1;
                cutSheetOrder.Sheet.Resources.Add(cutSpResource);

                templateforSp.Details.CutJobSolution.SheetOrders.Add(cutSheetOrder);

                // Update cut job template with Fab server.
                this.mCutJobFacade.UpdateCutJobTemplate(templateforSp);

                // Activate the imported template.
                this.mCutJobFacade.ProcessCutJobWithAutoWork(templateforSp, "IMPORT_ACTION");
            }
            else
            {
                // An existing template is never overwritten; the user only gets message 23311204
                // with the name.
                TcMessageUtility.ReportStatus(23311204, TeMessageType.Information, nestingTemplateName);
            }
        }

        /// <summary>
        /// Replaces the 2D geometry of the document's server part with the given .geo stream and
        /// re-imports it. Any failure is rethrown as TcSaveException.
        /// </summary>
        private void Save2DPart(long fabDocumentId, System.IO.Stream geoStream)
        {
            try
            {
                TiPart partWithDetails = this.mPartFacade.GetPart(fabDocumentId, TePartLoadOptions.Details);
                this.AddPartResource(partWithDetails, geoStream, TePartFileResourceTypes.TechnologyFile, partWithDetails.Name + ".geo");

                // The first full-sync update uploads the .geo resource before ImportPartGeometry
                // reads it, and the second update writes the imported geometry back.
                partWithDetails = this.mPartFacade.UpdatePart(partWithDetails, TeBendWorkFileSyncMode.Full, null);
                partWithDetails = this.mPartFacade.ImportPartGeometry(partWithDetails, TeGeometryImportMode.AdoptByGeometry);
                partWithDetails = this.mPartFacade.UpdatePart(partWithDetails, TeBendWorkFileSyncMode.Full, null);

                this.mFabPartHandler.UpdatePart(partWithDetails);

                this.mPartStateNotifier.NotifyPartUpdated(fabDocumentId);
            }
            catch (Exception exception)
            {
                this.HandleExceptionOnSavingPart(exception);
            }
        }

        /// <summary>
        /// When "NC_SetupReport_DoNotRelease" is on, deletes every .pdf and .html file under the
        /// first archive folder whose name matches the given id.
        /// </summary>
        private void PostSaveHandler(string partialDirectoryName)
        {
            // Starts false, so the cleanup stays off unless the settings lookup sets it to true.
            bool isActionDisable = false;
            TcComponentRegistry.Instance.GetRegisteredComponent<TiApplicationSettingsManager>().TryGetValue("NC_SetupReport_DoNotRelease", ref isActionDisable);
            if (isActionDisable)
            {
                // A fixed archive root is searched at every depth. If that root doesn't exist,
                // Directory.GetDirectories throws and SaveDocument reports no success.
                List<string> folderDirs = Directory.GetDirectories(@"C:\ProgramData\VALDANO\DradaRio\Server\Archiv\Artikel", partialDirectoryName, SearchOption.AllDirectories).ToList();
                if (folderDirs.Any())
                {
                    // If several folders match, only the first returned one is cleaned.
                    string matchingFolder = folderDirs.First();
                    List<string> pdfFiles = Directory.GetFiles(matchingFolder, "*.pdf", SearchOption.AllDirectories).ToList();
                    List<string> htmlFiles = Directory.GetFiles(matchingFolder, "*.html", SearchOption.AllDirectories).ToList();
                    if (pdfFiles.Any())
                    {
                        foreach (string file in pdfFiles)
                        {
                            File.Delete(file);
                        }
                    }

                    if (htmlFiles.Any())
                    {
                        foreach (string file in htmlFiles)
                        {
                            File.Delete(file);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes error to the server if the task is run via FAB.
        /// </summary>
        /// <param name="fabDocumentId">The part id.</param>
        /// <param name="errorCode">The error identifier key.</param>
        public override void WriteError(long fabDocumentId, string errorCode)
        {
            // The error is written with an empty parameter dictionary, then listeners are told the
            // part changed.
            this.mPartFacade.WriteProcessingError(fabDocumentId, errorCode, new Dictionary<string, string> { });
            this.mPartStateNotifier.NotifyPartUpdated(fabDocumentId);
        }

        /// <summary>
        /// Saves the assembly solution document.
        /// </summary>
        /// <param name="solutionDocument">The <see cref="TiSolutionDocument"/> containing changed data.</param>
        /// <param name="parts">List of part information items to be saved.</param>
        /// <param name="xml">An XML document represents the internal tree structure.</param>
        /// <param name="orderDataSession">The <see cref="TcOrderDataSession"/> instance.</param>
        public override void SaveAssembly(TiSolutionDocument solutionDocument, Collection<TcPartInfo> parts, byte[] xml, TcOrderDataSession orderDataSession)
        {
            // Only TcFileSaveException is caught here and shown as an error status without being
            // rethrown. Every other exception, including the TcSaveException from the private
            // SaveAssembly, goes to the caller.
            try
            {
                byte[] ttngDocumentStream = this.CreateAssemblyDocument(solutionDocument, orderDataSession.GetRootPartUri());
                this.SaveAssembly(orderDataSession.DocumentId, ttngDocumentStream, parts, xml);
            }
            catch (TcFileSaveException exception)
            {
                TcMessageUtility.ReportStatus(exception.Message, TeMessageType.Error);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "All types of exceptions are handled here")]
        private void CreateParts(long fabDocumentId, IEnumerable<TcPartInfo> parts)
        {
            // With a null TTNG stream the helper skips updating the document's own part and only
            // handles the listed parts.
            this.SaveMultipleParts(fabDocumentId, null, parts, ".scdoc");
        }

        private byte[] SynchTtngDocument(byte[] ttngDocumentStream)
        {
            // Loads the TTNG bytes, syncs inputs with results and serializes the document again,
            // so the caller gets new bytes and not the input array.
            TiTtngDocument ttngDocument = new TcTtngDocumentResourceFactory().OpenTtngFile(ttngDocumentStream);
            ttngDocument.SynchInputAndResults();
            return ttngDocument.Save();
        }

        private byte[] CreateAssemblyDocument(TiSolutionDocument solutionDocument, Uri rootPartUri)
        {
            // Outside AutoMode the design document is validated first; unlike CreateTtngDocument,
            // no structure check or correction is done.
            if (!this.AppSettingsManager.GetValue<bool>("AutoMode"))
            {
                TiDocument document = solutionDocument.GetDesignDocument();
                this.Validate(document);
            }

            // Only the TTNG bytes are kept for an assembly; the second item of the saved tuple is
            // dropped.
            var ttngDocumentStreamAndGlobalData = this.Save(solutionDocument, rootPartUri);
            return this.SynchTtngDocument(ttngDocumentStreamAndGlobalData.Item1);
        }

        /// <summary>
        /// Builds the synced TTNG bytes and passes the second stream from Save unchanged. Outside
        /// AutoMode it first checks the document structure and corrects it for non-assembly parts.
        /// </summary>
        private System.Tuple<byte[], Stream> CreateTtngDocument(TiSolutionDocument solutionDocument, Uri rootPartUri)
        {
            if (!this.AppSettingsManager.GetValue<bool>("AutoMode"))
            {
                TiDocument document = solutionDocument.GetDesignDocument();
                TcDesignedPart designedPart = this.GetDesignedPart(solutionDocument);

                if (this.IsStructureProperForSaving(document))
                {
                    if (designedPart.AssemblyAspect == null)
                    {
                        // Structure correction is done only when the designed part has no assembly
                        // aspect, and always before validation.
                        this.CorrectStructure(document);
                    }

                    this.Validate(document);
                }
                else
                {
                    // A wrong structure stops the save with a plain Exception carrying message
                    // 23382044; SaveDocument doesn't wrap it in TcSaveException.
                    throw new Exception(TcMessageUtility.GetMessage(23382044, CultureInfo.CurrentCulture, null));
                }
            }

            var ttngDocumentStreamAndGlobalData = this.Save(solutionDocument, rootPartUri);
            return new System.Tuple<byte[], Stream>(this.SynchTtngDocument(ttngDocumentStreamAndGlobalData.Item1), ttngDocumentStreamAndGlobalData.Item2);
        }

        /// <summary>
        /// Creates or updates one server part per TcPartInfo, uploading its geometry with the given
        /// extension. When a TTNG stream is given, the document's own part is updated first.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "All types of exceptions are handled here")]
        private void SaveMultipleParts(long fabDocumentId, byte[] ttngDocumentStream, IEnumerable<TcPartInfo> parts, string fileExtension)
        {
            try
            {
                // The document part is updated with TeBendWorkFileSyncMode.None, so only its new
                // BendWork resource is stored.
                if (ttngDocumentStream != null)
                {
                    TiPart partWithDetails = this.mPartFacade.GetPart(fabDocumentId, TePartLoadOptions.Details);
                    this.AddTtngData(partWithDetails, ttngDocumentStream);

                    TiPart partWithDetailsAndMetaData = this.mPartFacade.UpdatePart(partWithDetails, TeBendWorkFileSyncMode.None, null);
                    this.mFabPartHandler.UpdatePart(partWithDetailsAndMetaData);
                }

                List<string> newPartDescriptionList = new List<string>();

                foreach (TcPartInfo part in parts)
                {
                    string partFabId;
                    TiPart partInFab = null;
                    // An empty or missing PartFabId means the component has never been saved, so a
                    // new server part is created.
                    part.PartComponent.TryGetTextAttribute("PartFabId", out partFabId);
                    if (string.IsNullOrEmpty(partFabId))
                    {
                        partInFab = this.mPartFacade.Create();
                    }
                    else
                    {
                        bool isCreateNeeded = false;
                        try
                        {
                            // A non-numeric id makes Convert.ToInt64 throw. That is logged in the
                            // catch below, not rethrown, and the finally block creates a new part.
                            partInFab = this.mPartFacade.GetPart(Convert.ToInt64(partFabId), TePartLoadOptions.Details);

                            // A loaded part with any display state ParametricParent or ToCalculate
                            // gets no further handling in this loop.
                            bool noneOrParametricToCalculate = partInFab.ComponentDisplayStates.Any(st => st.State == TeGlobalState.ParametricParent || st.State == TeGlobalState.ToCalculate);

                            if (noneOrParametricToCalculate)
                            {
                                continue;
                            }

                            // Set only after the part has loaded and passed the state check; the
                            // loaded part is then reused and not recreated.
                            isCreateNeeded = true;
                        }
                        catch (Exception e)
                        {
                            e.LogMessage(TeLoggingLevel.Error);
                        }
                        finally
                        {
                            if (!isCreateNeeded)
                            {
                                partInFab = this.mPartFacade.Create();
                            }
                        }
                    }

                    partInFab.Description = part.Name;

                    var rawMaterial = part.RawMaterialInfo;
                    if (rawMaterial != null)
                    {
                        // Only the raw material id is sent; the material is copied from the newly
                        // built raw material object.
                        partInFab.DesignPresetting.RawMaterial = new TcRawMaterial { Id = rawMaterial.Id };
                        partInFab.DesignPresetting.Material = partInFab.DesignPresetting.RawMaterial.Material;
                    }

                    // 2D parts get a .geo resource and a direct geometry import. Other parts get
                    // the caller's extension (".scdoc" or ".geo") and an import-file auto-work
                    // task.
                    if (part.Is2DFile)
                    {
                        string geoFileName = part.Name + ".geo";
                        this.AddPartResource(partInFab, new MemoryStream(part.Geometry), TePartFileResourceTypes.TechnologyFile, geoFileName);
                        partInFab = this.mPartFacade.UpdatePart(partInFab, TeBendWorkFileSyncMode.Full, null);
                        partInFab = this.mPartFacade.ImportPartGeometry(partInFab, TeGeometryImportMode.AdoptByGeometry);
                        partInFab = this.mPartFacade.UpdatePart(partInFab, TeBendWorkFileSyncMode.Full, null);

                        // Writing PartFabId back means the next save finds and updates this same
                        // server part instead of creating another.
                        newPartDescriptionList.Add(partInFab.Name);

                        // Set the part fab id to part
                        part.PartComponent.SetTextAttribute("PartFabId", partInFab.Id.ToString());
                    }
                    else
                    {
                        string fileName = part.Name + fileExtension;
                        this.AddPartResource(partInFab, new MemoryStream(part.Geometry), TePartFileResourceTypes.TechnologyFile, fileName);
                        partInFab = this.mPartFacade.UpdatePart(partInFab, TeBendWorkFileSyncMode.Full, null);
                        this.mPartFacade.ProcessPartWithAutoWork(partInFab, TcTaskGeneratorStrategy.ImportPartImportFile());
                        newPartDescriptionList.Add(partInFab.Name);

                        // Set the part fab id to part
                        part.PartComponent.SetTextAttribute("PartFabId", partInFab.Id.ToString());
                    }
                }

                // Navigation gets the names of all parts saved in this call, then a single update
                // notification follows.
                this.mPartStateNotifier.NotifyNavigateTo(fabDocumentId, newPartDescriptionList);
                this.mPartStateNotifier.NotifyPartUpdated(fabDocumentId);
            }
            catch (Exception exception)
            {
                this.HandleExceptionOnSavingPart(exception);
            }
        }

        /// <summary>
        /// Saves the parts of a 2D sheet layout. Parts that already have a PartFabId get their .geo
        /// geometry replaced. New parts are created, and their positions and the positions of all
        /// same-template copies are recorded for an optional nesting template.
        /// </summary>
        private void SaveMultipleParts(long fabDocumentId, IEnumerable<TcPartInfo> parts)
        {
            try
            {
                List<TcPartPosition> nestingTemplateDetails = new List<TcPartPosition>();
                List<string> newPartDescriptionList = new List<string>();
                // The union of all part curves sets both the layout origin and the raw sheet size
                // used for the template.
                Box boundingDifference = GetBoundingBox(parts.ToList());
                // Inverting the translation by the box's minimum corner moves that corner to the
                // origin. With a minimum of (0.1, 0.2), a part at (0.15, 0.3) maps to (0.05, 0.1)
                // and becomes (50, 100) after the ×1000 metre-to-millimetre scaling below.
                Matrix trans = Matrix.CreateTranslation(boundingDifference.MinCorner - default(Point)).Inverse;

                foreach (TcPartInfo part in parts)
                {
                    // Parts without a design component are skipped; they get no save and no
                    // position.
                    if (part.PartComponent != null)
                    {
                        string partFabId;
                        part.PartComponent.TryGetTextAttribute("PartFabId", out partFabId);

                        if (!string.IsNullOrEmpty(partFabId))
                        {
                            long partID = Convert.ToInt64(partFabId);
                            // An id of 0 is treated as no link, and the part is left alone instead
                            // of being created.
                            if (partID != 0)
                            {
                                TiPart fabPart = this.mPartFacade.GetPart(partID, TePartLoadOptions.Details);
                                this.AddPartResource(fabPart, new MemoryStream(part.Geometry), TePartFileResourceTypes.TechnologyFile, part.Name + ".geo");
                                fabPart = this.mPartFacade.UpdatePart(fabPart, TeBendWorkFileSyncMode.Full, null);
                                fabPart = this.mPartFacade.ImportPartGeometry(fabPart, TeGeometryImportMode.AdoptByGeometry);
                                fabPart = this.mPartFacade.UpdatePart(fabPart, TeBendWorkFileSyncMode.Full, null);
                                // Existing parts get no raw material change and no position entry,
                                // so only newly created parts go into the nesting template.
                                newPartDescriptionList.Add(fabPart.Name);
                            }
                        }
                        else
                        {
                            TiPart fabPart = this.mPartFacade.Create();
                            fabPart.Description = part.Name;
                            string geoFileName = part.Name + ".geo";
                            this.AddPartResource(fabPart, new MemoryStream(part.Geometry), TePartFileResourceTypes.TechnologyFile, geoFileName);
                            fabPart = this.mPartFacade.UpdatePart(fabPart, TeBendWorkFileSyncMode.Full, null);
                            fabPart = this.mPartFacade.ImportPartGeometry(fabPart, TeGeometryImportMode.AdoptByGeometry);
                            fabPart = this.mPartFacade.UpdatePart(fabPart, TeBendWorkFileSyncMode.Full, null);

                            TiRawMaterialInfo rawMaterialsInfo = part.RawMaterialInfo;
                            // The raw material is set after the geometry import and saved by a
                            // further full-sync update.
                            if (rawMaterialsInfo != null)
                            {
                                fabPart.DesignPresetting.RawMaterial = new TcRawMaterial { Id = rawMaterialsInfo.Id };
                                fabPart.DesignPresetting.Material = fabPart.DesignPresetting.RawMaterial.Material;
                            }

                            TiPart updatedPart = this.mPartFacade.UpdatePart(fabPart, TeBendWorkFileSyncMode.Full, null);
                            newPartDescriptionList.Add(updatedPart.Name);
                            var partDetail = new TcPartPosition();

                            // Set the part fab id to part
                            part.PartComponent.SetTextAttribute("PartFabId", updatedPart.Id.ToString());
                            partDetail.partFabId = updatedPart.Id;
                            Vector partTranslation = part.PartComponent.Placement.Translation;
                            // Only the X and Y of the placement translation are used; Z is set to
                            // zero for the flat layout.
                            var newPosition = trans * Point.Create(partTranslation.X, partTranslation.Y, 0);
                            partDetail.positionX = newPosition.X * 1000;
                            partDetail.positionY = newPosition.Y * 1000;
                            nestingTemplateDetails.Add(partDetail);

                            // Every other component in the same parent built from the same
                            // template is a copy of this part. Each copy gets a position entry
                            // with the same server id, while the selected component keeps its
                            // entry from above with no angle or mirror flag.
                            foreach (Component component in part.PartComponent.Parent.Components.Where(cm => cm.Template.Equals(part.PartComponent.Template)))
                            {
                                // To avoid modifying selected Component PartFabId using Const PartFabId, hence skips adding to SP file.
                                if (component.Equals(part.PartComponent))
                                {
                                    continue;
                                }

                                var allPartDetail = new TcPartPosition { partFabId = updatedPart.Id };
                                partTranslation = component.Placement.Translation;
                                newPosition = trans * Point.Create(partTranslation.X, partTranslation.Y, 0);
                                allPartDetail.positionX = newPosition.X * 1000;
                                allPartDetail.positionY = newPosition.Y * 1000;

                                // Checking mirror of copies
                                Frame componentFrame = component.Content.CoordinateSystems.First().Frame;
                                Frame componentTemplateFrame = component.Template.CoordinateSystems.First().Frame;

                                // Verify if the z-axis is parallel or anti-parallel to z-axis of template frame.
                                if (!componentFrame.DirZ.Z.Equals(componentTemplateFrame.DirZ.Z))
                                {
                                    allPartDetail.mirrored = true;
                                    // Negating DirX gives a non-mirrored frame, so TryGetRotation
                                    // can read the in-plane angle of the mirrored copy.
                                    Matrix mappingMatrix = Matrix.CreateMapping(Frame.Create(componentFrame.Origin, -componentFrame.DirX, componentFrame.DirY));
                                    mappingMatrix.TryGetRotation(out _, out double angle);
                                    // The angle comes in radians, so π/2 becomes 90.
                                    allPartDetail.angleDeg = 180 * angle / Math.PI; // Convert into degree
                                }
                                else
                                {
                                    component.Placement.TryGetRotation(out _, out double angle);
                                    allPartDetail.angleDeg = 180 * angle / Math.PI; // Convert into degree
                                }

                                nestingTemplateDetails.Add(allPartDetail);
                            }
                        }
                    }
                }

                // Listeners are told about the saved parts before template creation, so a template
                // failure still rethrows but comes after these notifications.
                this.mPartStateNotifier.NotifyNavigateTo(fabDocumentId, newPartDescriptionList);
                this.mPartStateNotifier.NotifyPartUpdated(fabDocumentId);

                // If parameter is set and single sheet is extracted, then only trigger to create Nesting template and send to Server.
                if (TcComponentRegistry.Instance.GetRegisteredComponent<TiApplicationSettingsManager>().GetValue<bool>("SheetMetal.Design.ExtractNestingTemplateFromSheet") && nestingTemplateDetails.Any())
                {
                    if (parts.Any(pt => pt.IsToExtractTemplate == true))
                    {
                        TiPart itemForNesting = this.mPartFacade.GetPart(fabDocumentId, TePartLoadOptions.None);
                        TiRawMaterial itemRawMaterial = itemForNesting.DesignPresetting.RawMaterial;
                        // If the document part has no raw material, the raw material of the first
                        // positioned part is used; a positive id is required for that lookup.
                        if (itemRawMaterial == null)
                        {
                            long itemFabId = nestingTemplateDetails.FirstOrDefault().partFabId;
                            if (itemFabId > 0)
                            {
                                itemRawMaterial = this.mPartFacade.GetPart(itemFabId, TePartLoadOptions.None).DesignPresetting.RawMaterial;
                            }
                        }

                        // The template takes the document part's name, and its sheet size comes
                        // from the bounding box size of all parts.
                        this.CreatingAndSaveNestingTemplate(nestingTemplateDetails, itemForNesting.Name, itemRawMaterial, boundingDifference.Size);
                    }
                }
            }
            catch (Exception exception)
            {
                this.HandleExceptionOnSavingPart(exception);
            }
        }

        /// <summary>
        /// Returns the union of the boxes of every design curve under each part component, using
        /// the identity matrix. Parts with no component or no curves add nothing.
        /// </summary>
        private Box GetBoundingBox(IEnumerable<TcPartInfo> parts)
        {
            Box boundingBox = new Box();
            foreach (TcPartInfo part in parts)
            {
                if (part.PartComponent == null)
                {
                    continue;
                }

                var curves = part.PartComponent.GetDescendants<IDesignCurve>();

                foreach (IDesignCurve curve in curves)
                {
                   boundingBox |= curve.Shape.GetBoundingBox(Matrix.Identity);
                }
            }

            return boundingBox;
        }

        /// <summary>
        /// Writes the part positions and raw sheet size as an indented JSON layout file to a new
        /// temp .JSON file, then passes that file to CreateCutJobTemplate.
        /// </summary>
        private void CreatingAndSaveNestingTemplate(List<TcPartPosition> partDetails, string nestingTemplateName, TiRawMaterial rawMaterial, Vector sheetSize)
        {
            TcNestingTemplateResource nestingTemplateResource = new TcNestingTemplateResource();
            nestingTemplateResource.fileVersion = "1.0";
            nestingTemplateResource.filetype = "cut_sheet_layout.json";

            // Sheet sizes go from metres to whole millimetres: a width of 1.2504 becomes 1250.
            TcRawSheet rawSheet = new TcRawSheet { sizeX = Math.Round(sheetSize.X * 1000), sizeY = Math.Round(sheetSize.Y * 1000) };
            nestingTemplateResource.rawSheet = rawSheet;
            nestingTemplateResource.partPositions = partDetails;
            var spFilePath = (TcComponentRegistry.Instance.GetRegisteredComponent<TcTempFileFactoryProvider>().TempFileFactory.CreateTempFile(".JSON")).Path;
            var serializer = new JsonSerializer();
            // The using blocks close the writer before CreateCutJobTemplate reads the file, so the
            // JSON is complete on disk when it is read.
            using (StreamWriter sw = new StreamWriter(spFilePath))
            using (JsonWriter writer = new JsonTextWriter(sw))
            {
                writer.Formatting = Newtonsoft.Json.Formatting.Indented;
                serializer.Serialize(writer, nestingTemplateResource);
            }

            this.CreateCutJobTemplate(spFilePath, nestingTemplateName, rawMaterial);
        }

        private void SaveLayout(long fabDocumentId, byte[] ttngDocumentStream, IEnumerable<TcPartInfo> parts)
        {
            // A layout's parts are uploaded as .geo files after the document part gets its TTNG
            // resource.
            this.SaveMultipleParts(fabDocumentId, ttngDocumentStream, parts, ".geo");
        }

        /// <summary>
        /// Replaces the TTNG resource of the document part and syncs the optional bend metadata,
        /// form mesh and imported source file. All changes are sent in one update without bend work
        /// sync.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void SavePart(long fabDocumentId, byte[] ttngDocumentStream, Stream bendMetadata, Stream formMeshData, Stream importedFileData, string partName)
        {
            try
            {
                TiPart partWithDetails = this.mPartFacade.GetPart(fabDocumentId, TePartLoadOptions.Details);
                this.AddTtngData(partWithDetails, ttngDocumentStream);

                if (bendMetadata != null)
                {
                    this.AddBendMetadata(partWithDetails, bendMetadata);
                }

                // An empty or missing mesh removes the existing FormMeshData resource, so no old
                // mesh stays on the server part.
                if (formMeshData != null && formMeshData.Length > 0)
                {
                    this.AddFormMeshData(partWithDetails, formMeshData);
                }
                else
                {
                    this.RemoveFormMeshData(partWithDetails);
                }

                if (importedFileData != null)
                {
                    // The imported file is stored as the TechnologyFile resource under its own
                    // file name, taking the place of any earlier TechnologyFile.
                    this.AddImportedFileData(partWithDetails, importedFileData, partName);
                }

                TiPart partWithDetailsAndMetaData = this.mPartFacade.UpdatePart(partWithDetails, TeBendWorkFileSyncMode.None, null);
                this.mFabPartHandler.UpdatePart(partWithDetailsAndMetaData);
                this.mPartStateNotifier.NotifyPartUpdated(fabDocumentId);
            }
            catch (Exception exception)
            {
                this.HandleExceptionOnSavingPart(exception);
            }
        }

        /// <summary>
        /// Never returns normally: every caught save error is logged and rethrown as
        /// TcSaveException with the formatted message, keeping the original as inner exception.
        /// </summary>
        private void HandleExceptionOnSavingPart(Exception exception)
        {
            string errorMessage = this.mErrorReporter.FormatError(exception);
            this.Log().Error.Print("Exception on saving the part", exception);
            throw new TcSaveException(errorMessage, exception);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "All types of exceptions are handled here")]
        private void SaveAssembly(long fabDocumentId, byte[] ttngDocumentStream, IEnumerable<TcPartInfo> parts, byte[] xml)
        {
            try
            {
                TiPart partWithDetailsAndMetaData = this.UpdatePartInfo(fabDocumentId, ttngDocumentStream);
                // Part names become dictionary keys, so two parts with the same Name make
                // ToDictionary throw; that is caught below and wrapped. Empty bend and cut
                // solution lists are passed.
                TcUpdatePartAssemblyResult updatePartAssemblyResult = this.mPartFacade.UpdatePartAssembly(partWithDetailsAndMetaData, parts.ToDictionary(part => part.Name, part => System.Tuple.Create(part.Geometry, part.Is2DFile)), xml, new List<TiSinglePartBendSolution>(), new List<TiSinglePartCutSolution>());

                this.mFabPartHandler.UpdatePart(updatePartAssemblyResult.Assembly);

                // New sub-parts get their server ids written back before listeners are notified.
                this.UpdateSubPartComponents(updatePartAssemblyResult, parts);

                this.mPartStateNotifier.NotifyPartUpdated(fabDocumentId);
            }
            catch (Exception exception)
            {
                string errorMessage = this.mErrorReporter.FormatError(exception);
                this.Log().Error.Print("Exception on saving the part", exception);
                throw new TcSaveException(errorMessage, exception);
            }
        }

        /// <summary>
        /// Puts the given TTNG bytes in place of the part's BendWork resource in memory and returns
        /// the part without updating it. The caller sends it through UpdatePartAssembly.
        /// </summary>
        private TiPart UpdatePartInfo(long fabDocumentId, byte[] ttngDocumentStream)
        {
            TiPart partWithDetails = this.mPartFacade.GetPart(fabDocumentId, TePartLoadOptions.Details);
            TiPartDetails partDetails = partWithDetails.Details;

            // SingleOrDefault throws if the part has more than one BendWork resource.
            TiFileResourcePackage<TePartFileResourceTypes> oldTtngResourcePackage = partDetails.Resources.SingleOrDefault(x => x.ResourceType == TePartFileResourceTypes.BendWork);
            long previousFileId = -1;
            if (oldTtngResourcePackage != null)
            {
                // The previous package id is reused for the new package; -1 is used when there was
                // none.
                previousFileId = oldTtngResourcePackage.Id;
                partDetails.Resources.Remove(oldTtngResourcePackage);
            }

            string path = partWithDetails.Name + ".ttng";
            TcPartFileResourcePackage newTtngResourcePackage = new TcPartFileResourcePackage { ResourceType = TePartFileResourceTypes.BendWork, Id = previousFileId, FilePath = path, IsLink = false, Stream = ttngDocumentStream };

            partDetails.Resources.Add(newTtngResourcePackage);
            return partWithDetails;
        }

        private void AddTtngData(TiPart part, byte[] ttngData)
        {
            // The bytes are wrapped in a stream only because AddPartResource expects one.
            MemoryStream ttngStream = new MemoryStream(ttngData);
            this.AddPartResource(part, ttngStream, TePartFileResourceTypes.BendWork, part.Name + ".ttng");
        }

        private void AddBendMetadata(TiPart part, Stream bendMetadata)
        {
            this.AddPartResource(part, bendMetadata, TePartFileResourceTypes.BendMetaData, part.Name + ".json");
        }

        private void AddFormMeshData(TiPart part, Stream formMeshData)
        {
            this.AddPartResource(part, formMeshData, TePartFileResourceTypes.FormMeshData, $"{part.Name}_FORM_MESH.zip");
        }

        private void RemoveFormMeshData(TiPart part)
        {
            this.RemovePartResource(part, TePartFileResourceTypes.FormMeshData);
        }

        private void AddImportedFileData(TiPart part, Stream importedFileData, string partName)
        {
            this.AddPartResource(part, importedFileData, TePartFileResourceTypes.TechnologyFile, partName);
        }

        /// <summary>
        /// Keeps at most one package per resource type: an existing one is removed and its id
        /// carried over to the new package, which gets the stream's bytes. The change is in memory
        /// until the part is updated.
        /// </summary>
        private void AddPartResource(TiPart part, Stream inStream, TePartFileResourceTypes resourceType, string path)
        {
            TiPartDetails partDetails = part.Details;
            // SingleOrDefault throws if the part already holds two packages of this type.
            TiFileResourcePackage<TePartFileResourceTypes> oldTtngResourcePackage = partDetails.Resources.SingleOrDefault(x => x.ResourceType == resourceType);
            long previousFileId = -1;
            if (oldTtngResourcePackage != null)
            {
                previousFileId = oldTtngResourcePackage.Id;
                partDetails.Resources.Remove(oldTtngResourcePackage);
            }

            TcPartFileResourcePackage newResourcePackage = new TcPartFileResourcePackage { ResourceType = resourceType, Id = previousFileId, FilePath = path, IsLink = false, Stream = inStream.ToByteArray() };
            partDetails.Resources.Add(newResourcePackage);
        }

        /// <summary>
        /// Does nothing if the part has no package of this type.
        /// </summary>
        private void RemovePartResource(TiPart part, TePartFileResourceTypes resourceType)
        {
            TiPartDetails partDetails = part.Details;
            TiFileResourcePackage<TePartFileResourceTypes> oldTtngResourcePackage = partDetails.Resources.SingleOrDefault(x => x.ResourceType == resourceType);
            if (oldTtngResourcePackage != null)
            {
                partDetails.Resources.Remove(oldTtngResourcePackage);
            }
        }

        /// <summary>
        /// Links each sub-part created on the server back to its design component by name. The
        /// TcPartInfo name without its extension must equal the server part name, so "Bracket.geo"
        /// matches "Bracket"; the first match wins.
        /// </summary>
        private void UpdateSubPartComponents(TcUpdatePartAssemblyResult result, IEnumerable<TcPartInfo> partInfos)
        {
            foreach (TiPart part in result.CreatedSubParts)
            {
                string fabId = part.Id.ToString();
                TcPartInfo subPart = partInfos
                    .Where(p => Path.GetFileNameWithoutExtension(p.Name) == part.Name)
                    .FirstOrDefault();

                // Created parts with no matching TcPartInfo or no component are left unlinked.
                if (subPart != null && !string.IsNullOrEmpty(fabId) && subPart.PartComponent != null)
                {
                    // Set the part fab id to part
                    subPart.PartComponent.SetTextAttribute("PartFabId", fabId);
                }
            }
        }
    }
}
