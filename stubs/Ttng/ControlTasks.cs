// Stand-in for the TTNG job document's control-task parameters (see TtngJson.cs for their JSON shape).
using System;
using Newtonsoft.Json.Linq;

namespace Valdano.DradaRio.Common.TtngReadWriteInterface.ControlTasks
{
    public class TcControlTaskParam
    {
    }

    // Parameters of a task type the stand-in does not know (or that has none); kept as read so they round-trip.
    public class TcGenericControlTaskParam : TcControlTaskParam
    {
        public JObject Parameters { get; set; } = new JObject();
    }

    public class TcCellInfo
    {
        public int CellId { get; set; }
        public string MachineName { get; set; }
    }

    public class TcToolList
    {
        public string Name { get; set; }
    }

    public class TcMaterial
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }

    public class TcGeometryFile
    {
        public string FileName { get; set; }
        public byte[] SourceStream { get; set; }
    }

    public enum TePartDesignBendAllowanceType
    {
        BAT_NONE,
        BAT_ALLOWANCE,
        BAT_K_FACTOR,
        BAT_ALLOWANCE_BY_BEND_TABLE,
        BAT_K_FACTOR_BY_BEND_TABLE
    }

    public class TcAlternativeTaskParam : TcControlTaskParam
    {
        public Guid AlternativeId { get; set; }
    }

    public class TcAddAlternativeTaskParam : TcAlternativeTaskParam
    {
        public string AlternativeName { get; set; }
        public TcCellInfo CellInfo { get; set; }
        public TcToolList ToolList { get; set; }
    }

    public class TcCalculateAlternativeTaskParam : TcAlternativeTaskParam
    {
    }

    public class TcSetMachineTaskParam : TcAlternativeTaskParam
    {
        public TcCellInfo CellInfo { get; set; }
    }

    public class TcSetAlternativeNameTaskParam : TcAlternativeTaskParam
    {
        public string AlternativeName { get; set; }
    }

    public class TcSetToolListTaskParam : TcAlternativeTaskParam
    {
        public TcToolList ToolList { get; set; }
    }

    public class TcMakeAlternativeCompatibleToTaskParam : TcAlternativeTaskParam
    {
        public int DesignRevision { get; set; }
    }

    public class TcResetAlternativeCompatibilityToBasedOnTaskParam : TcAlternativeTaskParam
    {
    }

    public class TcUpdateDesignWithUnfoldingChangedByBendTaskParam : TcAlternativeTaskParam
    {
    }

    public class TcSetPartNameTaskParam : TcControlTaskParam
    {
        public string PartName { get; set; }
    }

    public class TcSetPartFabIdTaskParam : TcControlTaskParam
    {
        public string PartFabId { get; set; }
    }

    public class TcSetPartDescriptionTaskParam : TcControlTaskParam
    {
        public string PartDescription { get; set; }
    }

    public class TcSetRawMaterialTaskParam : TcControlTaskParam
    {
        public string RawMaterialName { get; set; }
        public long RawMaterialId { get; set; }
    }

    public class TcSetMaterialTaskParam : TcControlTaskParam
    {
        public TcMaterial Material { get; set; }
    }

    public class TcSetDesignToollistTaskParam : TcControlTaskParam
    {
        public TcToolList Toollist { get; set; }
    }

    public class TcSetDesignUnfoldingTaskParam : TcControlTaskParam
    {
        public TcToolList ToolList { get; set; }
        public TePartDesignBendAllowanceType BendAllowanceType { get; set; }
        public double KFactor { get; set; }
    }

    public class TcImportGeometryTaskParam : TcControlTaskParam
    {
        public TcGeometryFile GeometryFile { get; set; }
    }
}
