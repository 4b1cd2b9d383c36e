// Stand-in for the manufacturing server's (FAB) enumerations of parts, resources and cut jobs.
namespace Valdano.DradaRio.FadInterface
{
    public enum TePartFileResourceTypes
    {
        TtngProjectDocument,
        BendWork,
        BendMetaData,
        FormMeshData,
        TechnologyFile,
        Geo
    }

    public enum TePartLoadOptions
    {
        None,
        LoadBaseGeoPart,
        Details,
        LoadAll
    }

    public enum TeActionState
    {
        Null,
        InWork
    }

    public enum TeGlobalState
    {
        Calculated,
        ParametricParent,
        ToCalculate
    }

    public enum TeBendWorkFileSyncMode
    {
        None,
        Full
    }

    public enum TeGeometryImportMode
    {
        AdoptByGeometry
    }
}

namespace Valdano.DradaRio.FadInterface.Bend
{
    public enum TeSinglePartBendSolutionFileResourceTypes
    {
        MetaData
    }

    public enum TeBendProgrammingType
    {
        Manual,
        FabTechnology
    }
}

namespace Valdano.DradaRio.FadInterface.PartsLabelling
{
    public enum TePartsLabellingAlignment
    {
        No,
        Automatic
    }
}

namespace Valdano.DradaRio.FabWcfContract.Cut
{
    public enum TeCutSheetFileResourceTypes
    {
        CutSheetLayout
    }
}

namespace Valdano.DradaRio.Common.ServiceFacadeInterface
{
    public enum TeFileResourceLoadOption
    {
        Body,
        WithStream
    }
}
