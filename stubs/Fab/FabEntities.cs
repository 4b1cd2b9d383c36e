// Stand-in for the manufacturing server's (FAB) part, resource, material and cut job entities.
using System;
using System.Collections.Generic;
using System.Linq;
using Valdano.DradaRio.FabWcfContract;
using Valdano.DradaRio.FadInterface;
using Valdano.DradaRio.FabWcfContract.Cut;
using Valdano.DradaRio.FadInterface.Bend;
using Valdano.DradaRio.FadInterface.Design;
using Valdano.DradaRio.FadInterface.PartsLabelling;

namespace Valdano.DradaRio.FadInterface
{
    public interface TiFileResourcePackage<T>
    {
        long Id { get; }
        T ResourceType { get; }
        string FilePath { get; }
        bool IsLink { get; }
        byte[] Stream { get; }
    }

    public class TcFileResourcePackage<T> : TiFileResourcePackage<T>
    {
        public long Id { get; set; }
        public T ResourceType { get; set; }
        public string FilePath { get; set; }
        public bool IsLink { get; set; }
        public byte[] Stream { get; set; }
    }

    public interface TiFileResource
    {
        string FilePath { get; }
        byte[] Stream { get; }
    }

    public class TcFileResource : TiFileResource
    {
        public string FilePath { get; set; }
        public byte[] Stream { get; set; }
    }

    public class TcFileContent
    {
        public TcFileContent(byte[] stream, string name, string extension)
        {
            Stream = stream;
            Name = name;
            Extension = extension;
        }

        public byte[] Stream { get; private set; }
        public string Name { get; private set; }
        public string Extension { get; private set; }
    }

    public struct TsPartMappingAttributes
    {
        public TsPartMappingAttributes(string comment, string customer, string lastAuthor)
        {
            Comment = comment;
            CustomerName = customer;
            PartLastModifiedBy = lastAuthor;
        }

        public string Comment { get; private set; }
        public string CustomerName { get; private set; }
        public string PartLastModifiedBy { get; private set; }
    }

    public interface TiRawMaterial
    {
        long Id { get; }
        TcMaterialData Material { get; }
    }

    public class TcCustomer
    {
        public string Name { get; set; }
    }

    public class TcDesignPresetting
    {
        public TiRawMaterial RawMaterial { get; set; }
        public TcMaterialData Material { get; set; }
    }

    public class TcComponentDisplayState
    {
        public TeGlobalState State { get; set; }
    }

    public class TcSubPart
    {
        public TiPart Part { get; set; }
    }

    public interface TiPartDetails
    {
        ICollection<TiFileResourcePackage<TePartFileResourceTypes>> Resources { get; }
        TiPartDesign Design { get; }
        IEnumerable<TiSinglePartBendSolution> BendSolutions { get; }
        IEnumerable<TcSubPart> SubParts { get; }
    }

    public class TcPartDetails : TiPartDetails
    {
        public ICollection<TiFileResourcePackage<TePartFileResourceTypes>> Resources { get; set; } = new List<TiFileResourcePackage<TePartFileResourceTypes>>();
        public TiPartDesign Design { get; set; } = new TcPartDesign();
        public IList<TiSinglePartBendSolution> BendSolutions { get; set; } = new List<TiSinglePartBendSolution>();
        public IList<TcSubPart> SubParts { get; set; } = new List<TcSubPart>();
        IEnumerable<TiSinglePartBendSolution> TiPartDetails.BendSolutions => BendSolutions;
        IEnumerable<TcSubPart> TiPartDetails.SubParts => SubParts;
    }

    public interface TiPart
    {
        long Id { get; }
        string Name { get; }
        string Description { get; set; }
        string Comment { get; }
        TcCustomer Customer { get; }
        string AuthorOfLastChange { get; }
        bool IsAssembly { get; }
        TiPartDetails Details { get; }
        TcDesignPresetting DesignPresetting { get; }
        IEnumerable<TcComponentDisplayState> ComponentDisplayStates { get; }
    }

    // The FAB side's record of a part; the store keeps these and hands out copies. Claim, lease, error and
    // auto work entries are kept by the server only (tests read them through TcFabStore.Instance.FindPart).
    public class TcPart : TiPart
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Comment { get; set; }
        public TcCustomer Customer { get; set; }
        public string AuthorOfLastChange { get; set; }
        public bool IsAssembly { get; set; }
        public TcPartDetails Details { get; set; } = new TcPartDetails();
        public TcDesignPresetting DesignPresetting { get; set; } = new TcDesignPresetting();
        public IList<TcComponentDisplayState> ComponentDisplayStates { get; set; } = new List<TcComponentDisplayState>();
        public TeActionState ActionState { get; set; }
        public TimeSpan Lease { get; set; }
        public DateTime LeaseExpires { get; set; }
        public IList<Guid> ClaimedSolutions { get; set; } = new List<Guid>();
        public string ProcessingError { get; set; }
        public IList<string> AutoWork { get; set; } = new List<string>();
        public string ImportedGeometry { get; set; }
        public byte[] AssemblyStructure { get; set; }
        TiPartDetails TiPart.Details => Details;
        IEnumerable<TcComponentDisplayState> TiPart.ComponentDisplayStates => ComponentDisplayStates;

        public TcPart Copy()
        {
            var copy = (TcPart)MemberwiseClone();
            copy.Details = new TcPartDetails
            {
                Resources = Details.Resources.Select(r => (TiFileResourcePackage<TePartFileResourceTypes>)new TcPartFileResourcePackage { Id = r.Id, ResourceType = r.ResourceType, FilePath = r.FilePath, IsLink = r.IsLink, Stream = r.Stream }).ToList(),
                Design = Details.Design,
                BendSolutions = Details.BendSolutions.ToList(),
                SubParts = Details.SubParts.Select(s => new TcSubPart { Part = ((TcPart)s.Part).Copy() }).ToList()
            };
            copy.DesignPresetting = new TcDesignPresetting { RawMaterial = DesignPresetting.RawMaterial, Material = DesignPresetting.Material };
            copy.ComponentDisplayStates = ComponentDisplayStates.ToList();
            copy.ClaimedSolutions = ClaimedSolutions.ToList();
            copy.AutoWork = AutoWork.ToList();
            return copy;
        }
    }
}

namespace Valdano.DradaRio.FadInterface.Design
{
    public interface TiBendProblems
    {
        IList<string> Items { get; }
    }

    public class TcBendProblems : TiBendProblems
    {
        public IList<string> Items { get; set; } = new List<string>();
    }

    public class TcLabellingTemplate
    {
        public string Name { get; set; }
    }

    public interface TiPartDesignLabelling
    {
        TcLabellingTemplate Template { get; }
        TePartsLabellingAlignment Alignment { get; }
    }

    public class TcPartDesignLabelling : TiPartDesignLabelling
    {
        public TcLabellingTemplate Template { get; set; }
        public TePartsLabellingAlignment Alignment { get; set; }
    }

    public interface TiPartDesign
    {
        long Revision { get; }
        TiBendProblems Problems { get; }
        TiPartDesignLabelling PartsLabelling { get; }
    }

    public class TcPartDesign : TiPartDesign
    {
        public long Revision { get; set; }
        public TiBendProblems Problems { get; set; } = new TcBendProblems();
        public TiPartDesignLabelling PartsLabelling { get; set; }
    }
}

namespace Valdano.DradaRio.FadInterface.Bend
{
    public interface TiSinglePartBendSolution
    {
        Guid SolutionGuid { get; }
        string Name { get; }
        TeBendProgrammingType BendProgrammingType { get; }
        IEnumerable<TiFileResourcePackage<TeSinglePartBendSolutionFileResourceTypes>> Resources { get; }
    }

    public class TcSinglePartBendSolution : TiSinglePartBendSolution
    {
        public Guid SolutionGuid { get; set; }
        public string Name { get; set; }
        public TeBendProgrammingType BendProgrammingType { get; set; }
        public IList<TiFileResourcePackage<TeSinglePartBendSolutionFileResourceTypes>> Resources { get; set; } = new List<TiFileResourcePackage<TeSinglePartBendSolutionFileResourceTypes>>();
        IEnumerable<TiFileResourcePackage<TeSinglePartBendSolutionFileResourceTypes>> TiSinglePartBendSolution.Resources => Resources;
    }
}

namespace Valdano.DradaRio.FadInterface.Cut
{
    public interface TiSinglePartCutSolution
    {
    }

    public interface TiCutSheet
    {
        ICollection<TiFileResourcePackage<TeCutSheetFileResourceTypes>> Resources { get; }
    }

    public class TcCutSheet : TiCutSheet
    {
        public ICollection<TiFileResourcePackage<TeCutSheetFileResourceTypes>> Resources { get; } = new List<TiFileResourcePackage<TeCutSheetFileResourceTypes>>();
    }

    public interface TiCutSheetOrder
    {
        TiCutSheet Sheet { get; set; }
        int SheetRepetition { get; set; }
    }

    public class TcCutSheetOrder : TiCutSheetOrder
    {
        public TiCutSheet Sheet { get; set; }
        public int SheetRepetition { get; set; }
    }

    public class TcCutJobSolution
    {
        public IList<TiCutSheetOrder> SheetOrders { get; } = new List<TiCutSheetOrder>();
    }

    public class TcCutJobDetails
    {
        public TcCutJobSolution CutJobSolution { get; } = new TcCutJobSolution();
    }

    public interface TiCutJob
    {
        long Id { get; }
        string Name { get; set; }
        string Description { get; set; }
        TiRawMaterial RawMaterial { get; set; }
        TcCutJobDetails Details { get; }
    }

    public class TcCutJob : TiCutJob
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public TiRawMaterial RawMaterial { get; set; }
        public TcCutJobDetails Details { get; } = new TcCutJobDetails();
        public IList<string> AutoWork { get; } = new List<string>();
    }
}

namespace Valdano.DradaRio.FabWcfContract
{
    public class TcPartFileResourcePackage : TcFileResourcePackage<TePartFileResourceTypes>
    {
    }

    public class TcMaterialData
    {
        public long Id { get; set; }
        public string Name { get; set; }

        public override string ToString()
        {
            return Id + " " + Name;
        }
    }

    public class TcRawMaterial : TiRawMaterial, Common.ServiceFacadeUtilityInterface.MaterialLibrary.TiRawMaterialInfo
    {
        public long Id { get; set; }
        public TcMaterialData Material { get; set; }
    }
}

namespace Valdano.DradaRio.FabWcfContract.Cut
{
    public class TcCutSheetFileResourcePackage : TcFileResourcePackage<TeCutSheetFileResourceTypes>
    {
    }
}

namespace Valdano.DradaRio.Common.ServiceFacadeUtilityInterface.MaterialLibrary
{
    public interface TiRawMaterialInfo
    {
        long Id { get; }
    }
}
