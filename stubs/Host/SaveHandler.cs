// Stand-in for the host's save side: the save handler base that writes the order model into a TTNG document, the part objects it hands out, PDM nodes.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Valdano.DradaRio.AppFW.BaseFramework.ApplicationSettings;
using Valdano.DradaRio.AppFW.DocumentManagement;
using Valdano.DradaRio.ApplicationDataSessionInfra;
using Valdano.DradaRio.Common.TtngReadWriteImpl;
using Valdano.DradaRio.Common.TtngReadWriteInterface;
using Valdano.DradaRio.CoreComponents.Interface.PersistenceInterface;
using Valdano.DradaRio.Interface.AppFW.AppFWInterface;
using Valdano.DradaRio.ProcessDataModel;
using Valdano.DradaRio.SpaceClaimInfra.GeometryFramework;
using Valdano.DradaRio.SystemFW;
using Valdano.DradaRio.ValdanoTechnologyInfra.ProcessDataModel;

namespace Valdano.DradaRio.ValdanoTechnologyInfra.ProcessDataModel
{
    public class TcAssemblyAspect
    {
        public bool HasExternalizeComponents { get; set; }
    }

    // The designed part of an order; reads and writes the order model.
    public class TcDesignedPart : TcPDMObject
    {
        private readonly TcOrderModel mModel;

        public TcDesignedPart(TcOrderModel model)
        {
            mModel = model;
        }

        public string ImportedFilePath
        {
            get { return mModel.ImportedFilePath; }
            set { mModel.ImportedFilePath = value; }
        }

        public string ImportPartName
        {
            get { return mModel.ImportPartName; }
            set { mModel.ImportPartName = value; }
        }

        public TcAssemblyAspect AssemblyAspect =>
            mModel.IsAssembly ? new TcAssemblyAspect { HasExternalizeComponents = mModel.HasExternalizeComponents } : null;
    }

    public class TcCadPartGeometry
    {
        private readonly TcOrderModel mModel;

        public TcCadPartGeometry(TcOrderModel model)
        {
            mModel = model;
        }

        public bool HasValidImportGeometry()
        {
            return mModel.Geometry == TcOrderModel.GeometryImported && mModel.ImportedContent != null && mModel.ImportedContent.Length > 0;
        }
    }

    public class TcModelerPart
    {
        private readonly TcOrderModel mModel;

        public TcModelerPart(TcOrderModel model)
        {
            mModel = model;
        }

        // The labelling entity placed on the part and the name of its template (attribute "Teilekennzeichnung").
        public Tuple<TcModelerEntity, string> GetPartLabellingData()
        {
            string template = null;
            var entity = mModel.LabellingEntity;
            entity?.GetTextAttribute("Teilekennzeichnung", out template);
            return Tuple.Create(entity, template);
        }
    }

    public class TcCADComponent
    {
        private readonly TcOrderModel mModel;

        public TcCADComponent(TcOrderModel model)
        {
            mModel = model;
            ModelerPart = new TcModelerPart(model);
        }

        public bool IsDeleted => !mModel.HasGeometry;

        public bool HasOnly2DGeometry => mModel.HasOnly2DGeometry;

        public bool IsAssembly => mModel.IsAssembly;

        public TcModelerPart ModelerPart { get; }

        public bool GetTextAttribute(string name, out string value)
        {
            lock (mModel)
            {
                return mModel.ComponentAttributes.TryGetValue(name, out value);
            }
        }

        public void RemoveTextAttribute(string name)
        {
            lock (mModel)
            {
                mModel.ComponentAttributes.Remove(name);
            }
        }
    }

    public class TcCADPart : TcPDMObject
    {
        public TcCADPart(TcOrderModel model)
        {
            Model = model;
            Component = new TcCADComponent(model);
            CadPartGeometry = new TcCadPartGeometry(model);
        }

        public TcOrderModel Model { get; }

        public bool IsValid => Model.HasGeometry;

        public TcCADComponent Component { get; }

        public TcCadPartGeometry CadPartGeometry { get; }
    }

    // A part the host hands to the save handler (layouts, assemblies, identified parts).
    public class TcPartInfo
    {
        public string Name { get; set; }

        public byte[] Geometry { get; set; }

        public bool Is2DFile { get; set; }

        public SpaceClaim.Api.V16.Component PartComponent { get; set; }

        public Valdano.DradaRio.Common.ServiceFacadeUtilityInterface.MaterialLibrary.TiRawMaterialInfo RawMaterialInfo { get; set; }

        public bool IsToExtractTemplate { get; set; }
    }
}

namespace Valdano.DradaRio.CoreComponents.Interface.PDMManager
{
    public interface TiWritableObjectNode
    {
    }

    public interface TiPDMManager
    {
        TiWritableObjectNode GetWritableObjectNode(TcPDMObject pdmObject);

        void ReleaseNode(TiWritableObjectNode node);
    }

    // The stand-in keeps no bookkeeping of the nodes it hands out.
    public class TcPDMManager : TiPDMManager
    {
        private class TcWritableObjectNode : TiWritableObjectNode
        {
        }

        public TiWritableObjectNode GetWritableObjectNode(TcPDMObject pdmObject)
        {
            return new TcWritableObjectNode();
        }

        public void ReleaseNode(TiWritableObjectNode node)
        {
        }
    }
}

namespace Valdano.DradaRio.ApplicationDataSessionInfra
{
    public class TcSaveException : Exception
    {
        public TcSaveException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    // What the host and the order data session call to save.
    public interface TiSaveHandler
    {
        void SetOriginalFile(byte[] file);

        void SaveDocument(TiSolutionDocument solutionDocument, TcOrderDataSession orderDataSession);

        void SaveLayout(TiSolutionDocument solutionDocument, Collection<TcPartInfo> parts, TcOrderDataSession orderDataSession);

        void SaveAssembly(TiSolutionDocument solutionDocument, Collection<TcPartInfo> parts, byte[] xml, TcOrderDataSession orderDataSession);

        void CreateParts(ICollection<TcPartInfo> parts, TcOrderDataSession orderDataSession);

        void SaveIdentifiedParts(ICollection<TcPartInfo> parts, TcOrderDataSession orderDataSession);

        void WriteError(long fabDocumentId, string errorCode);
    }

    public abstract class TcSaveHandler : TiSaveHandler
    {
        private byte[] mOriginalFile;

        protected TiApplicationSettingsManager AppSettingsManager =>
            TcComponentRegistry.Instance.GetRegisteredComponent<TiApplicationSettingsManager>();

        public void SetOriginalFile(byte[] file)
        {
            mOriginalFile = file;
        }

        public abstract void SaveDocument(TiSolutionDocument solutionDocument, TcOrderDataSession orderDataSession);

        public abstract void SaveLayout(TiSolutionDocument solutionDocument, Collection<TcPartInfo> parts, TcOrderDataSession orderDataSession);

        public abstract void SaveAssembly(TiSolutionDocument solutionDocument, Collection<TcPartInfo> parts, byte[] xml, TcOrderDataSession orderDataSession);

        public abstract void CreateParts(ICollection<TcPartInfo> parts, TcOrderDataSession orderDataSession);

        public abstract void SaveIdentifiedParts(ICollection<TcPartInfo> parts, TcOrderDataSession orderDataSession);

        public abstract void WriteError(long fabDocumentId, string errorCode);

        // Writes the order model into the original TTNG document (or a new one): Item1 the document, Item2 the form mesh (empty when none).
        protected Tuple<byte[], Stream> Save(TiSolutionDocument solutionDocument, Uri rootPartUri)
        {
            var session = GetSession(solutionDocument?.Uri ?? rootPartUri);
            var model = session.Model;
            var factory = new TcTtngDocumentResourceFactory();
            lock (model)
            {
                var document = mOriginalFile != null ? factory.OpenTtngFile(mOriginalFile) : factory.CreateTtngDocument(model.PartName);
                document.WorkPart.Name = model.PartName;
                var previous = document.WorkResults;
                var results = new TcWorkResults();
                if (model.HasGeometry)
                {
                    results.GeometryAsDesignedResult = new TcGeometryResult();
                    model.WriteDesign(results.GeometryAsDesignedResult.Values);
                }

                foreach (var alternative in model.Alternatives)
                {
                    // An alternative result already in the document keeps its NC files and setup reports.
                    var result = previous?.AlternativeResults.FirstOrDefault(r => r.Id == alternative.Id) ?? new TcAlternativeResult { Id = alternative.Id };
                    result.Values.Clear();
                    TcOrderModel.WriteAlternative(alternative, result.Values);
                    results.AlternativeResults.Add(result);
                }

                document.WorkResults = results;
                return Tuple.Create(document.Save(), (Stream)new MemoryStream(CreateFormMesh(model)));
            }
        }

        protected TcDesignedPart GetDesignedPart(TiSolutionDocument solutionDocument)
        {
            return GetSession(solutionDocument.Uri).DataScope.GetPDMObject<TcDesignedPart>();
        }

        protected TcCADPart GetCadPart(TiSolutionDocument solutionDocument)
        {
            return GetSession(solutionDocument.Uri).DataScope.GetPDMObject<TcCADPart>();
        }

        // JSON of the part's bend alternatives.
        protected Stream CreateBendMetadata(TcCADPart cadPart)
        {
            var model = cadPart.Model;
            object metadata;
            lock (model)
            {
                metadata = new
                {
                    model.PartName,
                    model.DesignRevision,
                    Alternatives = model.Alternatives.Select(a => new
                    {
                        a.Id, a.Name, a.Machine, a.ToolList, a.CalculatedRevision, a.CompatibleRevision
                    }).ToList()
                };
            }

            return new MemoryStream(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(metadata, Formatting.Indented)));
        }

        // A plain text .geo of the part's 2D geometry: a header, then the imported drawing.
        protected MemoryStream GetGeoDocumentStream(TiSolutionDocument solutionDocument, Uri rootPartUri)
        {
            var model = GetSession(solutionDocument?.Uri ?? rootPartUri).Model;
            var text = new StringBuilder();
            lock (model)
            {
                text.AppendLine("#GEO");
                text.AppendLine($"PART {model.PartName}");
                text.AppendLine($"MATERIAL {model.Material}");
                text.AppendLine($"RAWMATERIAL {model.RawMaterial}");
                text.AppendLine($"SOURCE {model.ImportFileName}");
                text.AppendLine("#GEOMETRY");
                text.Append(Encoding.UTF8.GetString(model.ImportedContent ?? new byte[0]));
            }

            return new MemoryStream(Encoding.UTF8.GetBytes(text.ToString()));
        }

        protected virtual void Validate(TiDocument document)
        {
            if (document == null || document.IsClosed)
            {
                throw new InvalidOperationException("The document to save is not open");
            }
        }

        protected virtual bool IsStructureProperForSaving(TiDocument document)
        {
            return document != null && GetSession(document.Uri).Model.HasGeometry;
        }

        // The design document is named after the part.
        protected virtual void CorrectStructure(TiDocument document)
        {
            document.Name = GetSession(document.Uri).Model.PartName;
        }

        private static TcOrderDataSession GetSession(Uri documentUri)
        {
            var session = TcComponentRegistry.Instance.GetRegisteredComponent<TiDataSessionManager>()
                ?.GetDataSession(documentUri, TeTechnologyContext.Design) as TcOrderDataSession;
            if (session == null)
            {
                throw new InvalidOperationException($"No order data session for {documentUri}");
            }

            return session;
        }

        // A calculated alternative gives the part a form mesh; text listing the calculated alternatives.
        private static byte[] CreateFormMesh(TcOrderModel model)
        {
            var calculated = model.Alternatives.Where(a => a.CalculatedRevision.HasValue).ToList();
            if (!calculated.Any())
            {
                return new byte[0];
            }

            var text = new StringBuilder($"FORM_MESH {model.PartName}\n");
            calculated.ForEach(a => text.Append(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3}\n", a.Id, a.Name, a.Machine, a.CalculatedRevision)));
            return Encoding.UTF8.GetBytes(text.ToString());
        }
    }
}
