// Stand-in for the host's order data: a small model of one order, the work tasks applied to it, and the TTNG data loaders.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Valdano.DradaRio.AppFW.BaseFramework.ApplicationSettings;
using Valdano.DradaRio.AppFW.DocumentManagement;
using Valdano.DradaRio.AppFW.MVVM.ViewModel;
using Valdano.DradaRio.ApplicationDataSessionInfra;
using Valdano.DradaRio.Common.TtngReadWriteInterface;
using Valdano.DradaRio.CoreComponents.Interface.PersistenceInterface;
using Valdano.DradaRio.CoreComponents.Interface.TaskFramework;
using Valdano.DradaRio.ProcessDataModel;
using Valdano.DradaRio.SpaceClaimInfra.GeometryFramework;
using Valdano.DradaRio.TaskFramework;
using Valdano.DradaRio.ValdanoTechInfraInterface;

namespace Valdano.DradaRio.ApplicationDataSessionInfra
{
    public class TcAlternativeModel
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Machine { get; set; }

        public string ToolList { get; set; }

        // Design revision the alternative was calculated for; null while not calculated.
        public int? CalculatedRevision { get; set; }

        public int? CompatibleRevision { get; set; }
    }

    public class TcOrderModel
    {
        // Keys of the TTNG work results: TcGeometryResult.Values and TcAlternativeResult.Values hold these properties by name.
        // The designed part's values also hold the labelling placed on the part ("Labelling": Note or Barcode, its text
        // attributes as "Labelling.<name>") and the text attributes of the part's component ("Component.<name>").
        public static readonly string[] DesignKeys =
        {
            "PartName", "Description", "FabId", "Material", "MaterialId", "RawMaterial", "RawMaterialId", "DesignToolList",
            "UnfoldStrategy", "KFactor", "UnfoldToolList", "Geometry", "ImportedFilePath", "ImportFileName", "ImportPartName", "IsAssembly",
            "HasExternalizeComponents", "AssemblyDissolved", "UnfoldingFromAlternative", "DesignRevision"
        };

        public static readonly string[] AlternativeKeys = { "Name", "Machine", "ToolList", "CalculatedRevision", "CompatibleRevision" };

        public const string GeometryDrawNew = "DrawNew";
        public const string GeometryImported = "Imported";

        public string PartName { get; set; }

        public string Description { get; set; }

        public long FabId { get; set; }

        public string Material { get; set; }

        public long MaterialId { get; set; }

        public string RawMaterial { get; set; }

        public long RawMaterialId { get; set; }

        public string DesignToolList { get; set; }

        public string UnfoldStrategy { get; set; }

        public double KFactor { get; set; }

        public string UnfoldToolList { get; set; }

        // Empty while the order has no geometry, else GeometryDrawNew or GeometryImported.
        public string Geometry { get; set; } = string.Empty;

        public string ImportedFilePath { get; set; }

        public string ImportFileName { get; set; }

        public string ImportPartName { get; set; }

        public byte[] ImportedContent { get; set; }

        public bool IsAssembly { get; set; }

        public bool HasExternalizeComponents { get; set; }

        // The labelling entity (note or barcode) placed on the part, if any.
        public TcModelerEntity LabellingEntity { get; set; }

        public bool AssemblyDissolved { get; set; }

        public Guid? UnfoldingFromAlternative { get; set; }

        public int DesignRevision { get; set; }

        public bool? AlternativesPresent { get; set; }

        public List<TcAlternativeModel> Alternatives { get; } = new List<TcAlternativeModel>();

        // Text attributes of the part's CAD component.
        public Dictionary<string, string> ComponentAttributes { get; } = new Dictionary<string, string>();

        public bool HasGeometry => !string.IsNullOrEmpty(Geometry);

        public bool HasOnly2DGeometry
        {
            get
            {
                var ext = (Path.GetExtension(ImportFileName ?? string.Empty) ?? string.Empty).ToUpperInvariant();
                return Geometry == GeometryImported && (ext == ".GEO" || ext == ".GMT" || ext == ".DXF" || ext == ".DWG");
            }
        }

        public TcAlternativeModel GetAlternative(Guid id)
        {
            var alternative = Alternatives.FirstOrDefault(a => a.Id == id);
            if (alternative == null)
            {
                throw new InvalidOperationException($"Unknown alternative {id}");
            }

            return alternative;
        }

        // Applies one work task; throws InvalidOperationException when it cannot be applied.
        public void Apply(string taskId, TcTaskParam param)
        {
            switch (taskId)
            {
                case "Load_Design_Data":
                case "Load_Bend_Data":
                    var load = Require<TcLoadDataTaskParam>(taskId, param);
                    if (load.DataLoader == null)
                    {
                        throw new InvalidOperationException($"{taskId}: no data loader");
                    }

                    load.DataLoader.Load(this);
                    break;
                case "Draw_New_Part":
                    var draw = Require<TcDrawNewTaskParam>(taskId, param);
                    SetIfGiven(draw.PartInfo?.Item1, v => PartName = v);
                    SetIfGiven(draw.PartInfo?.Item2, v => Description = v);
                    FabId = draw.FabDocumentId;
                    Geometry = GeometryDrawNew;
                    DesignRevision++;
                    break;
                case "Import_Geometry":
                    var import = Require<TcImportGeometryTaskParam>(taskId, param);
                    if (string.IsNullOrEmpty(import.FilePath) || !File.Exists(import.FilePath))
                    {
                        throw new InvalidOperationException($"Import_Geometry: file not found: {import.FilePath}");
                    }

                    ImportedContent = File.ReadAllBytes(import.FilePath);
                    ImportedFilePath = import.FilePath;
                    ImportFileName = Path.GetFileName(import.FilePath);
                    SetIfGiven(import.PartName, v => PartName = v);
                    Geometry = GeometryImported;
                    DesignRevision++;
                    break;
                case "Set_Part_Name":
                    PartName = Require<TcPartNameTaskParam>(taskId, param).Name;
                    break;
                case "Set_Part_Description":
                    Description = Require<TcPartNameTaskParam>(taskId, param).Name;
                    break;
                case "Set_Part_FabId":
                    FabId = Convert.ToInt64(Require<TcPartNameTaskParam>(taskId, param).Name, CultureInfo.InvariantCulture);
                    break;
                case "Set_Material":
                    var material = Require<TcSetMaterialTaskParam>(taskId, param);
                    Material = material.MaterialName;
                    MaterialId = material.MaterialId;
                    DesignRevision++;
                    break;
                case "Set_RawMaterial":
                    var rawMaterial = Require<TcSetMaterialTaskParam>(taskId, param);
                    RawMaterial = rawMaterial.MaterialName;
                    RawMaterialId = rawMaterial.MaterialId;
                    DesignRevision++;
                    break;
                case "Set_Design_Tool_List_Task":
                    DesignToolList = Require<TcSetDesignToolListNameTaskParam>(taskId, param).ToolListName;
                    break;
                case "Set_Design_Unfolding":
                    var unfolding = Require<TcSetTechnologyDataParam>(taskId, param);
                    UnfoldStrategy = unfolding.UnfoldStrategy.ToString();
                    KFactor = unfolding.KFactor;
                    UnfoldToolList = unfolding.ToolListName;
                    DesignRevision++;
                    break;
                case "Dissolve_Assembly_Cmd_Task":
                    AssemblyDissolved = true;
                    IsAssembly = false;
                    DesignRevision++;
                    break;
                case "Update_Design_With_Unfolding_Changed_by_Bend":
                    // A design task: it runs before the bend data is loaded, so it only records the alternative's id.
                    UnfoldingFromAlternative = Require<TcAdaptBendChangesTaskParam>(taskId, param).AlternativeId;
                    break;
                case "Compute_Empty_Alternative":
                    var add = Require<TcComputeSpecificAlternativeParam>(taskId, param);
                    var alternative = Alternatives.FirstOrDefault(a => a.Id == add.AlternativeId);
                    if (alternative == null)
                    {
                        alternative = new TcAlternativeModel { Id = add.AlternativeId };
                        Alternatives.Add(alternative);
                    }

                    alternative.Name = string.IsNullOrEmpty(add.AlternativeName)
                        ? new TcDefaultNamingProviderCore().GetUniqueName("Alternative", Alternatives.Select(a => a.Name))
                        : add.AlternativeName;
                    alternative.Machine = add.CellInfo?.MachineName ?? alternative.Machine;
                    alternative.ToolList = add.ToolList?.Name ?? alternative.ToolList;
                    break;
                case "Compute_Alternative":
                    var compute = Require<TcComputeSpecificAlternativeParam>(taskId, param);
                    if (!HasGeometry)
                    {
                        throw new InvalidOperationException("Compute_Alternative: the order has no geometry");
                    }

                    GetAlternative(compute.AlternativeId).CalculatedRevision = DesignRevision;
                    break;
                case "Replace_Alternative_Contents":
                    var replace = Require<TcReplaceAlternativeContentsTaskParam>(taskId, param);
                    var replaced = GetAlternative(replace.AlternativeId);
                    replaced.Machine = replace.MachineName ?? replaced.Machine;
                    replaced.ToolList = replace.ToolListName ?? replaced.ToolList;
                    replaced.CalculatedRevision = null;
                    break;
                case "Set_Alternative_Name":
                    var rename = Require<TcAlternativeNameTaskParam>(taskId, param);
                    GetAlternative(rename.AlternativeId).Name = rename.AlternativeName;
                    break;
                case "Change_Alternative_Compatible_Revision":
                    var change = Require<TcChangeAlternativeCompatibleToTaskParam>(taskId, param);
                    GetAlternative(change.AlternativeId).CompatibleRevision = change.DesignRevision;
                    break;
                case "Reset_Alternative_Compatible_Revision":
                    var reset = Require<TcResetAlternativeCompatibleToTaskParam>(taskId, param);
                    GetAlternative(reset.AlternativeId).CompatibleRevision = null;
                    break;
                case "Number_Of_Alternative_Present_Problem":
                    AlternativesPresent = Require<TcBooleanTaskParam>(taskId, param).TaskParameter;
                    break;
                default:
                    throw new InvalidOperationException($"Unknown task id: {taskId}");
            }
        }

        public void WriteDesign(IDictionary<string, string> values)
        {
            Write(this, DesignKeys, values);
            if (LabellingEntity != null)
            {
                values["Labelling"] = LabellingEntity is TcBarcode ? "Barcode" : "Note";
                WriteAttributes("Labelling.", LabellingEntity.Attributes, values);
            }

            WriteAttributes("Component.", ComponentAttributes, values);
        }

        public void ReadDesign(IDictionary<string, string> values, string workPartName)
        {
            Read(this, DesignKeys, values);
            PartName = string.IsNullOrEmpty(PartName) ? workPartName : PartName;
            Geometry = string.IsNullOrEmpty(Geometry) ? GeometryDrawNew : Geometry;
            string labelling;
            if (values.TryGetValue("Labelling", out labelling))
            {
                LabellingEntity = labelling == "Barcode" ? new TcBarcode() : (TcModelerEntity)new TcNote();
                ReadAttributes("Labelling.", values, LabellingEntity.Attributes);
            }

            ReadAttributes("Component.", values, ComponentAttributes);
        }

        private static void WriteAttributes(string prefix, IDictionary<string, string> attributes, IDictionary<string, string> values)
        {
            foreach (var attribute in attributes)
            {
                values[prefix + attribute.Key] = attribute.Value;
            }
        }

        private static void ReadAttributes(string prefix, IDictionary<string, string> values, IDictionary<string, string> attributes)
        {
            foreach (var value in values.Where(v => v.Key.StartsWith(prefix, StringComparison.Ordinal)))
            {
                attributes[value.Key.Substring(prefix.Length)] = value.Value;
            }
        }

        public static void WriteAlternative(TcAlternativeModel alternative, IDictionary<string, string> values)
        {
            Write(alternative, AlternativeKeys, values);
        }

        public static TcAlternativeModel ReadAlternative(Guid id, IDictionary<string, string> values)
        {
            var alternative = new TcAlternativeModel { Id = id };
            Read(alternative, AlternativeKeys, values);
            return alternative;
        }

        private static void Write(object source, IEnumerable<string> keys, IDictionary<string, string> values)
        {
            foreach (var key in keys)
            {
                values[key] = Convert.ToString(source.GetType().GetProperty(key).GetValue(source), CultureInfo.InvariantCulture) ?? string.Empty;
            }
        }

        // A missing or empty value leaves the property as it is.
        private static void Read(object target, IEnumerable<string> keys, IDictionary<string, string> values)
        {
            foreach (var key in keys)
            {
                string text;
                if (values.TryGetValue(key, out text) && !string.IsNullOrEmpty(text))
                {
                    var property = target.GetType().GetProperty(key);
                    var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                    property.SetValue(target, type == typeof(Guid) ? Guid.Parse(text) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture));
                }
            }
        }

        private static T Require<T>(string taskId, TcTaskParam param) where T : TcTaskParam
        {
            var typed = param as T;
            if (typed == null)
            {
                throw new InvalidOperationException($"{taskId}: parameter {param?.GetType().Name ?? "null"} is not {typeof(T).Name}");
            }

            return typed;
        }

        private static void SetIfGiven(string value, Action<string> set)
        {
            if (!string.IsNullOrEmpty(value))
            {
                set(value);
            }
        }
    }

    public class TcDefaultNamingProviderCore
    {
        // "<baseName> <n>" with the smallest n not yet taken.
        public string GetUniqueName(string baseName, IEnumerable<string> existingNames)
        {
            var taken = new HashSet<string>(existingNames.Where(n => n != null));
            var index = 1;
            while (taken.Contains($"{baseName} {index}"))
            {
                index++;
            }

            return $"{baseName} {index}";
        }
    }

    // Loads the order model from the TTNG file of the order.
    public abstract class TcDataLoaderBase
    {
        protected TcDataLoaderBase(Valdano.DradaRio.TechnologyUtility.TcDefaultNamingProvider namingProvider)
        {
            NamingProvider = namingProvider;
        }

        protected Valdano.DradaRio.TechnologyUtility.TcDefaultNamingProvider NamingProvider { get; }

        public Guid OrderId { get; private set; }

        protected TcTTNGFileReader Reader { get; private set; }

        public void Initialize(Guid orderId, TcTTNGFileReader reader)
        {
            OrderId = orderId;
            Reader = reader;
        }

        public void Load(TcOrderModel model)
        {
            TiTtngDocument document;
            try
            {
                document = Reader.ReadDocument();
            }
            catch (Exception e)
            {
                throw new InvalidOperationException($"The TTNG document of order {OrderId} cannot be read: {e.Message}", e);
            }

            LoadCore(document, model);
        }

        protected abstract void LoadCore(TiTtngDocument document, TcOrderModel model);
    }
}

namespace Valdano.DradaRio.TechnologyUtility
{
    public class TcDefaultNamingProvider : TcDefaultNamingProviderCore
    {
    }

    public class TcDesignDataLoader : TcDataLoaderBase
    {
        public TcDesignDataLoader(TiApplicationSettingsManager settingsManager, TiDocumentManager documentManager,
            TiDataSessionManager dataSessionManager, TiContextManager contextManager, TiTaskBulletin taskBulletin,
            TcDefaultNamingProvider namingProvider)
            : base(namingProvider)
        {
        }

        protected override void LoadCore(TiTtngDocument document, TcOrderModel model)
        {
            var design = document.WorkResults?.GeometryAsDesignedResult;
            if (design == null)
            {
                throw new InvalidOperationException($"The TTNG document of order {OrderId} holds no designed geometry");
            }

            model.ReadDesign(design.Values, document.WorkPart?.Name);
        }
    }

    // Maps of the NC files and setup reports per alternative id, set by the bend input processor.
    public class TcBendDocumentLoader
    {
        public IDictionary NcFileMap { get; set; }

        public IDictionary SetupFileMap { get; set; }
    }

    public class TcBendDataLoader : TcDataLoaderBase
    {
        public TcBendDataLoader(TiApplicationSettingsManager settingsManager, TiDocumentManager documentManager,
            TiDataSessionManager dataSessionManager, TiContextManager contextManager, TiTaskBulletin taskBulletin,
            TcDefaultNamingProvider namingProvider)
            : base(namingProvider)
        {
        }

        public TcBendDocumentLoader DocumentLoader { get; } = new TcBendDocumentLoader();

        protected override void LoadCore(TiTtngDocument document, TcOrderModel model)
        {
            if (document.WorkResults == null)
            {
                throw new InvalidOperationException($"The TTNG document of order {OrderId} holds no work results");
            }

            foreach (var result in document.WorkResults.AlternativeResults)
            {
                var alternative = TcOrderModel.ReadAlternative(result.Id, result.Values);
                if (string.IsNullOrEmpty(alternative.Name))
                {
                    alternative.Name = NamingProvider.GetUniqueName("Alternative", model.Alternatives.Select(a => a.Name));
                }

                model.Alternatives.RemoveAll(a => a.Id == result.Id);
                model.Alternatives.Add(alternative);
            }
        }
    }
}

namespace Valdano.DradaRio.TechnologyUtility
{
    public static class TcCollectionExtensions
    {
        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                collection.Add(item);
            }
        }
    }
}
