// Stand-in for the host's work-task parameters (what the converters hand to the task framework).
using System;
using System.Collections.Generic;
using Valdano.DradaRio.Common.TtngReadWriteInterface.ControlTasks;
using Valdano.DradaRio.CoreComponents.Interface.TaskFramework;
using Valdano.DradaRio.ProcessDataModel;

namespace Valdano.DradaRio.ProcessDataModel
{
    // An object of the order's data model that a task works on.
    public class TcPDMObject
    {
    }

    public class TcLoadDataTaskParam : TcTaskParam
    {
        public TcLoadDataTaskParam(IList<TcPDMObject> pdmObjects, Valdano.DradaRio.ApplicationDataSessionInfra.TcDataLoaderBase dataLoader, Guid token)
        {
            DataLoader = dataLoader;
        }

        public Valdano.DradaRio.ApplicationDataSessionInfra.TcDataLoaderBase DataLoader { get; }
    }

    public class TcDrawNewTaskParam : TcTaskParam
    {
        public TcDrawNewTaskParam(IList<TcPDMObject> pdmObjects, Tuple<string, string> partInfo, string templatePath, long fabDocumentId, string fabDocumentName)
        {
            PartInfo = partInfo;
            FabDocumentId = fabDocumentId;
        }

        public Tuple<string, string> PartInfo { get; }

        public long FabDocumentId { get; }
    }

    public class TcPartNameTaskParam : TcTaskParam
    {
        public TcPartNameTaskParam(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class TcSetDesignToolListNameTaskParam : TcTaskParam
    {
        public TcSetDesignToolListNameTaskParam(string toolListName)
        {
            ToolListName = toolListName;
        }

        public string ToolListName { get; }
    }

    public class TcAdaptBendChangesTaskParam : TcTaskParam
    {
        public TcAdaptBendChangesTaskParam(IList<TcPDMObject> pdmObjects, Guid alternativeId)
        {
            AlternativeId = alternativeId;
        }

        public Guid AlternativeId { get; }
    }
}

namespace Valdano.DradaRio.ValdanoTechInfraInterface
{
    public enum TeUnfoldStrategyType
    {
        AllowanceParameter,
        KFactor,
        AllowanceFromBendTable,
        KFactorFromBendTable
    }

    public class TcSetTechnologyDataParam : TcTaskParam
    {
        public TcSetTechnologyDataParam(TeUnfoldStrategyType unfoldStrategy, double kFactor, string toolListName)
        {
            UnfoldStrategy = unfoldStrategy;
            KFactor = kFactor;
            ToolListName = toolListName;
        }

        public TeUnfoldStrategyType UnfoldStrategy { get; }

        public double KFactor { get; }

        public string ToolListName { get; }
    }
}

namespace Valdano.DradaRio.ApplicationDataSessionInfra
{
    public class TcSetMaterialTaskParam : TcTaskParam
    {
        public TcSetMaterialTaskParam(IList<TcPDMObject> pdmObjects, string materialName, long materialId, double factor)
        {
            MaterialName = materialName;
            MaterialId = materialId;
        }

        public string MaterialName { get; }

        public long MaterialId { get; }
    }

    public class TcImportGeometryTaskParam : TcTaskParam
    {
        public TcImportGeometryTaskParam(IList<TcPDMObject> pdmObjects, string filePath, string layerName, int unit, string partName)
        {
            FilePath = filePath;
            PartName = partName;
        }

        public string FilePath { get; }

        public string PartName { get; }
    }

    public class TcAlternativeTaskParamBase : TcTaskParam
    {
        public TcAlternativeTaskParamBase(Guid alternativeId)
        {
            AlternativeId = alternativeId;
        }

        public Guid AlternativeId { get; }
    }

    public class TcComputeSpecificAlternativeParam : TcAlternativeTaskParamBase
    {
        public TcComputeSpecificAlternativeParam(Guid alternativeId, string alternativeName, TcCellInfo cellInfo, TcToolList toolList)
            : base(alternativeId)
        {
            AlternativeName = alternativeName;
            CellInfo = cellInfo;
            ToolList = toolList;
        }

        public TcComputeSpecificAlternativeParam(Guid alternativeId, TcCellInfo cellInfo)
            : this(alternativeId, null, cellInfo, null)
        {
        }

        public string AlternativeName { get; }

        public TcCellInfo CellInfo { get; }

        public TcToolList ToolList { get; }
    }

    // Null contents stay as they are.
    public class TcReplaceAlternativeContentsTaskParam : TcAlternativeTaskParamBase
    {
        public TcReplaceAlternativeContentsTaskParam(Guid alternativeId, string machineName, string toolListName,
            string bendSequence, string gripper, string comment)
            : base(alternativeId)
        {
            MachineName = machineName;
            ToolListName = toolListName;
        }

        public string MachineName { get; }

        public string ToolListName { get; }
    }

    public class TcAlternativeNameTaskParam : TcAlternativeTaskParamBase
    {
        public TcAlternativeNameTaskParam(Guid alternativeId, string alternativeName)
            : base(alternativeId)
        {
            AlternativeName = alternativeName;
        }

        public string AlternativeName { get; }
    }

    public class TcChangeAlternativeCompatibleToTaskParam : TcAlternativeTaskParamBase
    {
        public TcChangeAlternativeCompatibleToTaskParam(Guid alternativeId, int designRevision)
            : base(alternativeId)
        {
            DesignRevision = designRevision;
        }

        public int DesignRevision { get; }
    }

    public class TcResetAlternativeCompatibleToTaskParam : TcAlternativeTaskParamBase
    {
        public TcResetAlternativeCompatibleToTaskParam(Guid alternativeId)
            : base(alternativeId)
        {
        }
    }
}
