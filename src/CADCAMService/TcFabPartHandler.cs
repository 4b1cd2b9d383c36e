/*
 * An abstract base that fetches parts through a part facade by document id and exposes their data.
 * One path keeps state: LoadTTNGFileFromFab stores the loaded part in Part, the Part* properties
 * read it, UpdatePart replaces it under the lock, and ReleasePart clears it. Most other public
 * methods are independent lookups. They find the part through the facade's Get(), reload it with
 * LoadAll and read a geo resource, design data, bend data, revision or attributes, falling back to
 * null, empty or 0 when nothing is found. Subclasses supply LoadTTNGFileFromFabCore and may
 * override ReleasePartCore and Dispose(bool).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.IO;

using Valdano.DradaRio.ApplicationDataSessionInfra;
using Valdano.DradaRio.Common.ServiceFacadeInterface;
using Valdano.DradaRio.FadInterface;
using Valdano.DradaRio.WcfInfrastructureInterface;
using Valdano.DradaRio.FadInterface.Design;
using Valdano.DradaRio.FadInterface.Bend;
using Valdano.DradaRio.Common.InfrastructureInterface;

namespace Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.CADCAMService
{
    /// <summary>
    /// Recieves and sends parts from and to HomezoneFAB.
    /// </summary>
    public abstract class TcFabPartHandler : IDisposable, TiLoadHandler
    {
        #region Fields

        // to be owned by this class
        private readonly object mPartLock = new object();

        /// <summary>
        /// Only the constructor assigns PartFacade, and nothing here checks it for null, so a null
        /// facade fails only at the first lookup.
        /// </summary>
        protected TcFabPartHandler(TiPartFacade partFacade)
        {
            this.PartFacade = partFacade;
        }

        #endregion

        /// <summary>
        /// Load the part with the TTNG part from the Homezone
        /// </summary>
        /// <param name="part">Part object from Homezone</param>
        /// <returns></returns>
        protected abstract byte[] LoadTTNGFileFromFabCore(Valdano.DradaRio.FadInterface.TiPart part, string actionStream);

        protected TiPartFacade PartFacade { get; private set; }

        /// <summary>
        /// Loads the part with the TTNG part from Fab
        /// </summary>
        /// <param name="fabDocumentId">FabDocument to load</param>
        /// <returns>Null if fabDocumentId is unknown</returns>
        public byte[] LoadTTNGFileFromFab(long fabDocumentId, string actionStream = null)
        {
            // Part is assigned before the subclass hook runs, so the Part* properties already
            // describe this document even if LoadTTNGFileFromFabCore throws.
            this.Part = this.LoadPartFromFab(fabDocumentId);
            return LoadTTNGFileFromFabCore(this.Part, actionStream);
        }

        /// <summary>
        /// PartName, PartNote, PartCustomer and PartLastModifiedBy read the most recently stored
        /// Part; they need a loaded part, since with Part null each getter throws
        /// NullReferenceException.
        /// </summary>
        public string PartName
        {
            get
            {
                return this.Part.Name;
            }
        }

        public string PartNote
        {
            get
            {
                return this.Part.Comment;
            }
        }

        public string PartCustomer
        {
            get
            {
                // A part without a customer yields an empty string rather than null.
                if (this.Part.Customer != null)
                {
                    return this.Part.Customer.Name;
                }

                return string.Empty;
            }
        }

        public string PartLastModifiedBy
        {
            get
            {
                return this.Part.AuthorOfLastChange;
            }
        }

        /// <summary>
        /// Written by LoadTTNGFileFromFab, UpdatePart and ReleasePart; subclasses read it through
        /// this protected getter.
        /// </summary>
        protected Valdano.DradaRio.FadInterface.TiPart Part { get; private set; }

        /// <summary>
        /// Gives subclasses the same lock object UpdatePart takes, so they can synchronize their
        /// own reads of Part with its replacement.
        /// </summary>
        protected object PartLock
        {
            get
            {
                return mPartLock;
            }
        }

        /// <summary>
        /// Loads the part with the TTNG part from Fab
        /// </summary>
        /// <param name="fabDocumentId">FabDocument to load</param>
        /// <returns>Null if fabDocumentId is unknown</returns>
        private TiPart LoadPartFromFab(long fabDocumentId)
        {
            // Uses LoadBaseGeoPart, unlike the LoadAll option of the lookup methods below; those
            // are the ones that read Details.
            return this.PartFacade.GetPart(fabDocumentId, TePartLoadOptions.LoadBaseGeoPart);
        }

        public void ReleasePart()
        {
            // The hook runs before Part is cleared, so an override can still read the part being
            // released.
            this.ReleasePartCore();
            this.Part = null;
        }

        protected virtual void ReleasePartCore()
        {
        }

        public void Dispose()
        {
            // Base Dispose(bool) does nothing; the disposing flag only matters to overrides.
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        public virtual void Dispose(bool disposing)
        {
        }

        public void UpdatePart(TiPart part)
        {
            lock (mPartLock)
            {
                this.Part = part;
            }
        }

        /// <summary>
        /// Get the original geo-file from FAB
        /// </summary>
        /// <returns></returns>
        public TcFileContent GetOriginalGeoFile(long documentID)
        {
            TcFileContent resultFile = null;
            
            // Finds at most one entry with the given id; with none, prt stays null and the method
            // returns null. The match is then reloaded with LoadAll so that Details and its
            // resources are populated.
            var prt = this.PartFacade.Get().Where(p => p.Id == documentID).Take(1).ToList().FirstOrDefault();
            TiPart queriedPart = null;

            if (prt != null)
            {
                queriedPart = this.PartFacade.GetPart(prt, TePartLoadOptions.LoadAll);
            }
            
            // check if queriedPart has Geo file resource
            if (queriedPart != null)
            {
                // get geo file resource of queried root part
                var rootFileRes = queriedPart.Details.Resources.FirstOrDefault(res => res.ResourceType == TePartFileResourceTypes.Geo);

                if (rootFileRes != null)
                {
                    // First() throws InvalidOperationException if the facade returns an empty
                    // sequence, so the null handling below covers only a null element.
                    var geoFileRes = this.PartFacade.GetFileResources(rootFileRes.Id, TeFileResourceLoadOption.WithStream).First();

                    // Even an existing resource yields null here unless its extension is .geo or
                    // .gmt in any casing; for example "plate.GMT" passes, "plate.dxf" does not.
                    if (IsGeoResource(geoFileRes))
                    {
                        resultFile = new TcFileContent(geoFileRes.Stream, Path.GetFileNameWithoutExtension(geoFileRes.FilePath), Path.GetExtension(geoFileRes.FilePath));
                    }
                }
            }

            return resultFile;
        }


        /// <summary>
        /// Follows the same lookup as GetOriginalGeoFile but omits the extension check, so it can
        /// return true for a resource that GetOriginalGeoFile turns into null.
        /// </summary>
        public bool IsImportDataAvailable(long documentID)
        {
            bool isImportDataAvailable = false;

            var prt = this.PartFacade.Get().Where(p => p.Id == documentID).Take(1).ToList().FirstOrDefault();
            TiPart queriedPart = null;

            if (prt != null)
            {
                queriedPart = this.PartFacade.GetPart(prt, TePartLoadOptions.LoadAll);
            }

            // check if queriedPart has Geo file resource
            if (queriedPart != null)
            {
                // get geo file resource of queried root part
                var rootFileRes = queriedPart.Details.Resources.FirstOrDefault(res => res.ResourceType == TePartFileResourceTypes.Geo);

                if (rootFileRes != null)
                {
                    var geoFileRes = this.PartFacade.GetFileResources(rootFileRes.Id, TeFileResourceLoadOption.WithStream).First();

                    if (geoFileRes != null)
                    {
                        isImportDataAvailable = true;
                    }
                }
            }

            return isImportDataAvailable;
        }

        /// <summary>
        /// Get the original file from FAB 
        /// </summary>
        /// <returns></returns>
        public TcFileContent LoadOriginalFile(long documentID)
        {
            TcFileContent resultFile = null;

            // Unlike GetOriginalGeoFile, this path accepts any extension on the Geo resource.
            var geoFileRes = this.GetOriginalFileResource(documentID);
            if (geoFileRes != null)
            {
                // FilePath is split into name and extension, e.g. "C:\parts\plate.geo" gives
                // "plate" and ".geo".
                resultFile = new TcFileContent(geoFileRes.Stream, Path.GetFileNameWithoutExtension(geoFileRes.FilePath), Path.GetExtension(geoFileRes.FilePath));
            }

            return resultFile;
        }

        /// <summary>
        /// Shared by LoadOriginalFile and GetOriginalFileName; returns the first Geo resource with
        /// its stream loaded, or null when the id or resource is missing.
        /// </summary>
        private TiFileResource GetOriginalFileResource(long documentID)
        {
            TiFileResource geoFileRes = null;

            var prt = this.PartFacade.Get().Where(p => p.Id == documentID).Take(1).ToList().FirstOrDefault();
            TiPart queriedPart = null;

            if (prt != null)
            {
                queriedPart = this.PartFacade.GetPart(prt, TePartLoadOptions.LoadAll);
            }

            // check if queriedPart has Geo file resource
            if (queriedPart != null)
            {
                // get geo file resource of queried root part
                var rootFileRes = queriedPart.Details.Resources.FirstOrDefault(res => res.ResourceType == TePartFileResourceTypes.Geo);

                if (rootFileRes != null)
                {
                    geoFileRes = this.PartFacade.GetFileResources(rootFileRes.Id, TeFileResourceLoadOption.WithStream).First();
                }
            }

            return geoFileRes;
        }

        public string GetOriginalFileName(long documentID)
        {
            string originalFileName = null;
            var geoFileRes = this.GetOriginalFileResource(documentID);
            if(geoFileRes != null)
            {
                if (geoFileRes != null)
                {
                    // Path.GetFileName keeps the extension, e.g. "C:\parts\plate.geo" gives
                    // "plate.geo".
                    originalFileName = Path.GetFileName(geoFileRes.FilePath);
                }
            }
            
            return originalFileName;
        }

        public TiPartDesignLabelling GetPartLabellingData(long documentID)
        {
            TiPartDesignLabelling partDesignLabelling = null;

            var prt = this.PartFacade.Get().Where(p => p.Id == documentID).Take(1).ToList().FirstOrDefault();
            TiPart queriedPart = null;

            if (prt != null)
            {
                queriedPart = this.PartFacade.GetPart(prt, TePartLoadOptions.LoadAll);
            }

            if (queriedPart != null)
            {
                // Assumes a part loaded with LoadAll always has Details and Design; unlike
                // GetRevisionNumber, neither is checked for null here.
                partDesignLabelling = queriedPart.Details.Design.PartsLabelling;
                
            }

            return partDesignLabelling;
        }

        public TiPartDesign GetDesignPart(long documentID)
        {
            TiPartDesign partDesign = null;

            var prt = this.PartFacade.Get().Where(p => p.Id == documentID).Take(1).ToList().FirstOrDefault();
            TiPart queriedPart = null;

            if (prt != null)
            {
                queriedPart = this.PartFacade.GetPart(prt, TePartLoadOptions.LoadAll);
            }
            
            if (queriedPart != null)
            {
                TiBendProblems bendProblems = queriedPart.Details.Design.Problems;
                // Returns the design object itself, so callers see the instance held by the loaded
                // part.
                partDesign = queriedPart.Details.Design;
            }

            return partDesign;
        }

        public byte[] GetPartFromFab(long fabDocumentId)
        {
            // Unlike LoadTTNGFileFromFab, the part is not stored in Part, so the Part* properties
            // stay unchanged; no action stream is passed.
            Valdano.DradaRio.FadInterface.TiPart part = this.PartFacade.GetPart(fabDocumentId, TePartLoadOptions.LoadBaseGeoPart);
            return LoadTTNGFileFromFabCore(part, null);
        }

        public bool IsAssembly(long fabDocumentId)
        {
            Valdano.DradaRio.FadInterface.TiPart part = this.PartFacade.GetPart(fabDocumentId, TePartLoadOptions.LoadBaseGeoPart);
            // An unknown id, for which no part is returned, is no assembly.
            return part != null && part.IsAssembly;
        }

        public IEnumerable<TiPart> GetSubParts(long fabDocumentId)
        {
            List<TiPart> resultSubParts = new List<TiPart>();
            // LoadAll is needed here because SubParts lives in Details, which the id check in
            // IsAssembly does not read.
            Valdano.DradaRio.FadInterface.TiPart part = this.PartFacade.GetPart(fabDocumentId, TePartLoadOptions.LoadAll);
            if (part != null && part.IsAssembly)
            {
                // Returns a lazy projection, so Details.SubParts is enumerated only when the
                // caller iterates.
                return part.Details.SubParts.Select(s => s.Part);
            }

            // Unknown ids and non-assembly parts both yield an empty list, never null.
            return resultSubParts;
        }

        /// <summary>
        /// Get revision number from design data.
        /// </summary>
        /// <param name="documentID">The document ID.</param>
        /// <returns></returns>
        public long GetRevisionNumber(long documentID)
        {
            // 0 is returned for an unknown id and for a part without design data, so callers
            // cannot tell these apart from a revision of 0.
            long revision = 0;
            var prt = this.PartFacade.Get().Where(p => p.Id == documentID).Take(1).ToList().FirstOrDefault();
            
            if (prt != null)
            {
                var qPart = this.PartFacade.GetPart(prt, TePartLoadOptions.LoadAll);
                if (qPart != null && qPart.Details != null && qPart.Details.Design != null)
                {
                    revision = qPart.Details.Design.Revision;
                }
            }

            return revision;
        }

        /// <summary>
        /// Get the names of the bend solutions contained by this part.
        /// </summary>
        /// <param name="documentID">The document id on FAB.</param>
        /// <returns></returns>
        public IEnumerable<string> GetBendSolutionNames(long documentID)
        {
            List<string> result = new List<string>();
            var prt = this.PartFacade.Get().Where(p => p.Id == documentID).Take(1).ToList().FirstOrDefault();
            TiPart queriedPart = null;

            if (prt != null)
            {
                queriedPart = this.PartFacade.GetPart(prt, TePartLoadOptions.LoadAll);
            }

            // The result list is always returned, empty when the part or its bend solutions are
            // missing.
            if (queriedPart != null && queriedPart.Details.BendSolutions.Any())
            {
                IEnumerable<string> names = from b in queriedPart.Details.BendSolutions select b.Name;
                result.AddRange(names);
            }

            return result;
        }

        /// <summary>
        /// Gets the meta data of the bending view.
        /// </summary>
        /// <param name="documentID">The document ID on FAB</param>
        /// <param name="alternativeID">The alternative ID of the bend solution.</param>
        /// <returns></returns>
        public TcFileContent GetBendMetaData(long documentID, Guid alternativeID)
        {
            TcFileContent resultFile = null;
            var prt = this.PartFacade.Get().Where(p => p.Id == documentID).Take(1).ToList().FirstOrDefault();
            TiPart queriedPart = null;

            if (prt != null)
            {
                queriedPart = this.PartFacade.GetPart(prt, TePartLoadOptions.LoadAll);
            }
            if (queriedPart != null)
            {
                
                // Selects the first bend solution whose SolutionGuid equals alternativeID; no
                // match gives null.
                var bendSolution = queriedPart.Details.BendSolutions.Where(b => b.SolutionGuid == alternativeID).FirstOrDefault();
                if (bendSolution != null)
                {
                    // Only the MetaData resource of that solution is loaded, with its stream.
                    var bndMetaData = bendSolution.Resources.FirstOrDefault(r => r.ResourceType == TeSinglePartBendSolutionFileResourceTypes.MetaData);
                    if (bndMetaData != null)
                    {
                        var bndMetaFileRes = this.PartFacade.GetFileResources(bndMetaData.Id, TeFileResourceLoadOption.WithStream).First();
                        if (bndMetaFileRes != null)
                        {
                            resultFile = new TcFileContent(bndMetaFileRes.Stream, Path.GetFileNameWithoutExtension(bndMetaFileRes.FilePath), Path.GetExtension(bndMetaFileRes.FilePath));
                        }
                    }
                }  
            }
            return resultFile;
        }

        /// <summary>
        /// The attributes, that should be used in the visibility mapping
        /// The individual features are mapped in AttributeStringParser::GetMappableAttributes(...)
        /// </summary>
        /// <param name="documentID"></param>
        /// <returns></returns>
        public TsPartMappingAttributes GetMappingAttributes(long documentID)
        {
            // An unknown id returns this default holding three empty strings rather than null.
            TsPartMappingAttributes attributes = new TsPartMappingAttributes(string.Empty, string.Empty, string.Empty);
            var prt = this.PartFacade.Get().Where(p => p.Id == documentID).Take(1).ToList().FirstOrDefault();
            TiPart queriedPart = null;

            if (prt != null)
            {
                queriedPart = this.PartFacade.GetPart(prt, TePartLoadOptions.LoadAll);
                if (queriedPart != null)
                {
                    // the comment of the part at FAB
                    string comment = prt.Comment;
                    string customer = string.Empty;

                    if (queriedPart.Customer != null)
                    {
                        // Missing customer leaves the empty string in place, matching
                        // PartCustomer.
                        customer = queriedPart.Customer.Name;
                    }

                    string lastAuthor = queriedPart.AuthorOfLastChange;

                    attributes = new TsPartMappingAttributes(comment, customer, lastAuthor);
                }
            }

            return attributes;
        }

        private bool IsGeoResource(TiFileResource fileResource)
        {
            bool isGeoResource = false;

            if (fileResource != null)
            {
                // ToUpper makes the comparison case-insensitive; GetExtension returns an empty
                // string for a path without an extension, which the next check rejects.
                var fileExtension = Path.GetExtension(fileResource.FilePath).ToUpper();
                if (!string.IsNullOrEmpty(fileExtension))
                {
                    // Only these two extensions count as geo files, e.g. ".GEO" from "plate.geo"
                    // returns true.
                    if (".GEO" == fileExtension || ".GMT" == fileExtension)
                    {
                        isGeoResource = true;
                    }
                }
            }

            return isGeoResource;
        }
    }
}
