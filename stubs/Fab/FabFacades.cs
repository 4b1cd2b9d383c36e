// Stand-in for the manufacturing server's (FAB) service facades (parts, cut jobs, tool library, labelling templates).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Valdano.DradaRio.Common.ServiceFacadeUtilityInterface.BendLibrary;
using Valdano.DradaRio.Common.TtngDocumentUtility.TaskGenerator.Strategies;
using Valdano.DradaRio.Common.TtngReadWriteImpl;
using Valdano.DradaRio.Common.TtngReadWriteInterface;
using Valdano.DradaRio.FabWcfContract;
using Valdano.DradaRio.FabWcfContract.Cut;
using Valdano.DradaRio.FadInterface;
using Valdano.DradaRio.FadInterface.Bend;
using Valdano.DradaRio.FadInterface.Cut;
using Valdano.DradaRio.WcfInfrastructureInterface;

namespace Valdano.DradaRio.WcfInfrastructureInterface
{
    public class TcServiceFacadeException : Exception
    {
        public TcServiceFacadeException(string errorNo, string arguments)
            : base(errorNo + " [" + arguments + "]")
        {
            ErrorNo = errorNo;
        }

        public string ErrorNo { get; private set; }
    }
}

namespace Valdano.DradaRio.Common.TtngDocumentUtility.TaskGenerator.Strategies
{
    public class TcTaskGeneratorStrategy
    {
        private TcTaskGeneratorStrategy(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public static TcTaskGeneratorStrategy ImportPartImportFile()
        {
            return new TcTaskGeneratorStrategy("ImportPartImportFile");
        }
    }
}

namespace Valdano.DradaRio.Common.ServiceFacadeUtilityInterface.BendLibrary
{
    public interface TiBendSegmentList
    {
        string Name { get; }
    }

    public class TcBendSegmentList : TiBendSegmentList
    {
        public string Name { get; set; }
    }
}

namespace Valdano.DradaRio.Common.ServiceFacadeUtilityInterface.ToolLibrary
{
    public interface TiToolUtilityFacade
    {
        IEnumerable<T> BendInfo<T>();
    }

    public class TcToolUtilityFacade : TiToolUtilityFacade
    {
        public IEnumerable<T> BendInfo<T>()
        {
            return Common.ServiceFacadeInterface.TcFabStore.Instance.ToolLists.Select(n => new TcBendSegmentList { Name = n }).OfType<T>().ToList();
        }
    }

    public static class TcDataProviderFactory
    {
        public static T GetProvider<T>() where T : class
        {
            return new TcToolUtilityFacade() as T;
        }
    }
}

namespace Valdano.DradaRio.FadInterface.PartsLabelling
{
    public class TcPartLabellingDataProvider : TiPartLabellingDataProvider
    {
        public IEnumerable<string> GetPartLabellingTemplateNames()
        {
            var store = Common.ServiceFacadeInterface.TcFabStore.Instance;
            lock (store.SyncRoot)
            {
                return store.LabellingTemplates.ToList();
            }
        }
    }
}

namespace Valdano.DradaRio.Common.ServiceFacadeInterface
{
    public class TcPartComponentSelection
    {
        public IList<Guid> BendSolutions { get; set; }
    }

    public class TcPartEntityFactory
    {
        public TcPartComponentSelection CreatePartComponentSelection(bool includePart, IEnumerable<Guid> bendSolutions, IEnumerable<string> cutSolutions)
        {
            return new TcPartComponentSelection { BendSolutions = bendSolutions.ToList() };
        }
    }

    public class TcCutEntityFactory
    {
        public TiCutSheetOrder CreateCutSheetOrder()
        {
            return new TcCutSheetOrder();
        }

        public TiCutSheet CreateCutSheet()
        {
            return new TcCutSheet();
        }

        public TcCutSheetFileResourcePackage CreateCutSheetFileResourcePackage()
        {
            return new TcCutSheetFileResourcePackage { Id = -1 };
        }
    }

    public class TcUpdatePartAssemblyResult
    {
        public TiPart Assembly { get; set; }
        public IEnumerable<TiPart> CreatedSubParts { get; set; }
    }

    public interface TiPartFacade
    {
        TcPartEntityFactory PartEntityFactory { get; }
        IEnumerable<TiPart> Get();
        TiPart GetPart(long id, TePartLoadOptions options);
        TiPart GetPart(TiPart part, TePartLoadOptions options);
        IEnumerable<TiFileResource> GetFileResources(long resourceId, TeFileResourceLoadOption option);
        byte[] LoadSynchronizedTtngDocument(long id, string actionStream = null);
        TiPart Create();
        TiPart UpdatePart(TiPart part, TeBendWorkFileSyncMode syncMode, object options);
        TiPart ImportPartGeometry(TiPart part, TeGeometryImportMode mode);
        TcUpdatePartAssemblyResult UpdatePartAssembly(TiPart assembly, IDictionary<string, Tuple<byte[], bool>> parts, byte[] structure, IEnumerable<TiSinglePartBendSolution> bendSolutions, IEnumerable<TiSinglePartCutSolution> cutSolutions);
        void ProcessPartWithAutoWork(TiPart part, TcTaskGeneratorStrategy strategy);
        void UpdateActionState(TiPart part, TcPartComponentSelection selection, TeActionState state, TimeSpan lease);
        void WriteProcessingError(long id, string errorCode, IDictionary<string, string> arguments);
    }

    public interface TiCutJobFacade
    {
        TcCutEntityFactory CutEntityFactory { get; }
        IEnumerable<TiCutJob> Get();
        TiCutJob CreateTemplate();
        void UpdateCutJobTemplate(TiCutJob job);
        void ProcessCutJobWithAutoWork(TiCutJob job, string action);
    }

    public class TcBendServiceFacadeFactory
    {
        public TiPartFacade GetPartFacade()
        {
            return new TcPartFacade(TcFabStore.Instance);
        }

        public TiCutJobFacade GetCutJobFacade()
        {
            return new TcCutJobFacade(TcFabStore.Instance);
        }
    }

    public class TcPartFacade : TiPartFacade
    {
        private readonly TcFabStore mStore;

        public TcPartFacade(TcFabStore store)
        {
            mStore = store;
        }

        public TcPartEntityFactory PartEntityFactory { get; } = new TcPartEntityFactory();

        public IEnumerable<TiPart> Get()
        {
            lock (mStore.SyncRoot)
            {
                return mStore.Parts.Select(p => (TiPart)p.Copy()).ToList();
            }
        }

        public TiPart GetPart(long id, TePartLoadOptions options)
        {
            lock (mStore.SyncRoot)
            {
                return Require(id).Copy();
            }
        }

        public TiPart GetPart(TiPart part, TePartLoadOptions options)
        {
            return GetPart(part.Id, options);
        }

        public IEnumerable<TiFileResource> GetFileResources(long resourceId, TeFileResourceLoadOption option)
        {
            TcFileResource resource = mStore.GetResource(resourceId);
            return resource == null ? new TiFileResource[0] : new TiFileResource[] { new TcFileResource { FilePath = resource.FilePath, Stream = resource.Stream } };
        }

        // The stored TTNG document (project document, else the BendWork .ttng) or a new one named after the part,
        // with the action stream's control tasks appended.
        public byte[] LoadSynchronizedTtngDocument(long id, string actionStream = null)
        {
            string name;
            byte[] stored = null;
            lock (mStore.SyncRoot)
            {
                TcPart part = Require(id);
                name = part.Name;
                var resources = part.Details.Resources;
                var package = resources.FirstOrDefault(r => r.ResourceType == TePartFileResourceTypes.TtngProjectDocument)
                    ?? resources.FirstOrDefault(r => r.ResourceType == TePartFileResourceTypes.BendWork && string.Equals(Path.GetExtension(r.FilePath), ".ttng", StringComparison.OrdinalIgnoreCase));
                if (package != null)
                {
                    stored = mStore.ReadResource(package.Id);
                }
            }

            var factory = new TcTtngDocumentResourceFactory();
            TiTtngDocument document = stored == null ? factory.CreateTtngDocument(name) : factory.OpenTtngFile(stored);
            if (!string.IsNullOrEmpty(actionStream))
            {
                foreach (var task in factory.ReadActionStream(actionStream))
                {
                    document.Tasks.Add(task);
                }
            }

            return document.Save();
        }

        // FAB stores the new part, with this id, on its first UpdatePart.
        public TiPart Create()
        {
            return mStore.NewPart();
        }

        public TiPart UpdatePart(TiPart part, TeBendWorkFileSyncMode syncMode, object options)
        {
            lock (mStore.SyncRoot)
            {
                TcPart stored = Apply(part);
                TcFabStore.Print("UpdatePart " + TcFabStore.Describe(stored) + " sync " + syncMode + Presetting(stored) + " resources: " + TcFabStore.Describe(stored.Details.Resources));
                return stored.Copy();
            }
        }

        public TiPart ImportPartGeometry(TiPart part, TeGeometryImportMode mode)
        {
            lock (mStore.SyncRoot)
            {
                TcPart stored = Require(part.Id);
                stored.ImportedGeometry = stored.Details.Resources.FirstOrDefault(r => r.ResourceType == TePartFileResourceTypes.TechnologyFile)?.FilePath;
                TcFabStore.Print("ImportPartGeometry " + TcFabStore.Describe(stored) + " " + mode + " from " + (stored.ImportedGeometry ?? "(no technology file)"));
                return stored.Copy();
            }
        }

        public TcUpdatePartAssemblyResult UpdatePartAssembly(TiPart assembly, IDictionary<string, Tuple<byte[], bool>> parts, byte[] structure, IEnumerable<TiSinglePartBendSolution> bendSolutions, IEnumerable<TiSinglePartCutSolution> cutSolutions)
        {
            lock (mStore.SyncRoot)
            {
                TcPart stored = Apply(assembly);
                stored.IsAssembly = true;
                stored.AssemblyStructure = structure;
                var created = new List<TiPart>();
                foreach (var entry in parts)
                {
                    string name = Path.GetFileNameWithoutExtension(entry.Key);
                    if (stored.Details.SubParts.Any(s => s.Part.Name == name))
                    {
                        continue;
                    }

                    TcPart sub = mStore.AddPart(name);
                    string file = Path.HasExtension(entry.Key) ? entry.Key : entry.Key + (entry.Value.Item2 ? ".geo" : ".scdoc");
                    mStore.AddResource(sub, TePartFileResourceTypes.TechnologyFile, file, entry.Value.Item1);
                    stored.Details.SubParts.Add(new TcSubPart { Part = sub });
                    created.Add(sub.Copy());
                }

                TcFabStore.Print("UpdatePartAssembly " + TcFabStore.Describe(stored) + " resources: " + TcFabStore.Describe(stored.Details.Resources)
                    + " sub parts: " + string.Join(", ", stored.Details.SubParts.Select(s => TcFabStore.Describe(s.Part))) + " created: " + created.Count);
                return new TcUpdatePartAssemblyResult { Assembly = stored.Copy(), CreatedSubParts = created };
            }
        }

        public void ProcessPartWithAutoWork(TiPart part, TcTaskGeneratorStrategy strategy)
        {
            lock (mStore.SyncRoot)
            {
                TcPart stored = Require(part.Id);
                stored.AutoWork.Add(strategy.Name);
                TcFabStore.Print("ProcessPartWithAutoWork " + TcFabStore.Describe(stored) + " " + strategy.Name);
            }
        }

        public void UpdateActionState(TiPart part, TcPartComponentSelection selection, TeActionState state, TimeSpan lease)
        {
            lock (mStore.SyncRoot)
            {
                TcPart stored = Require(part.Id);
                stored.ActionState = state;
                stored.Lease = lease;
                stored.LeaseExpires = DateTime.UtcNow + lease;
                stored.ClaimedSolutions = selection.BendSolutions.ToList();
                TcFabStore.Print("UpdateActionState " + TcFabStore.Describe(stored) + " " + state + " lease " + lease.TotalSeconds + "s bend solutions: " + string.Join(", ", stored.ClaimedSolutions));
            }
        }

        public void WriteProcessingError(long id, string errorCode, IDictionary<string, string> arguments)
        {
            lock (mStore.SyncRoot)
            {
                TcPart stored = Require(id);
                stored.ProcessingError = errorCode;
                TcFabStore.Print("WriteProcessingError " + TcFabStore.Describe(stored) + " " + errorCode + string.Concat(arguments.Select(a => " " + a.Key + "=" + a.Value)));
            }
        }

        private TcPart Require(long id)
        {
            TcPart part = mStore.FindPart(id);
            if (part == null)
            {
                throw new TcServiceFacadeException("Artikelverwaltung.Msg.E0168", id.ToString());
            }

            return part;
        }

        // Takes over what a client may change: description, raw material/material and the resources (new ones get ids).
        private TcPart Apply(TiPart part)
        {
            TcPart stored = mStore.StoreCreatedPart(part.Id) ?? Require(part.Id);
            stored.Description = part.Description;
            TiRawMaterial raw = part.DesignPresetting.RawMaterial;
            stored.DesignPresetting.RawMaterial = raw == null ? null : (mStore.RawMaterials.FirstOrDefault(m => m.Id == raw.Id) ?? raw);
            stored.DesignPresetting.Material = part.DesignPresetting.Material ?? stored.DesignPresetting.RawMaterial?.Material;
            stored.Details.Resources = part.Details.Resources.Select(r => (TiFileResourcePackage<TePartFileResourceTypes>)new TcPartFileResourcePackage
            {
                Id = mStore.StoreResource(r.Id, r.FilePath, r.Stream),
                ResourceType = r.ResourceType,
                FilePath = r.FilePath,
                IsLink = r.IsLink
            }).ToList();
            return stored;
        }

        private static string Presetting(TcPart part)
        {
            var raw = part.DesignPresetting.RawMaterial;
            return raw == null ? string.Empty : " raw material " + raw.Id + (part.DesignPresetting.Material == null ? string.Empty : " material " + part.DesignPresetting.Material);
        }
    }

    public class TcCutJobFacade : TiCutJobFacade
    {
        private readonly TcFabStore mStore;

        public TcCutJobFacade(TcFabStore store)
        {
            mStore = store;
        }

        public TcCutEntityFactory CutEntityFactory { get; } = new TcCutEntityFactory();

        public IEnumerable<TiCutJob> Get()
        {
            lock (mStore.SyncRoot)
            {
                return mStore.CutJobs.ToList<TiCutJob>();
            }
        }

        public TiCutJob CreateTemplate()
        {
            return mStore.NewCutJob();
        }

        public void UpdateCutJobTemplate(TiCutJob job)
        {
            lock (mStore.SyncRoot)
            {
                var cutJob = (TcCutJob)job;
                if (cutJob.RawMaterial != null)
                {
                    cutJob.RawMaterial = mStore.RawMaterials.FirstOrDefault(m => m.Id == cutJob.RawMaterial.Id) ?? cutJob.RawMaterial;
                }

                foreach (var order in cutJob.Details.CutJobSolution.SheetOrders)
                {
                    var resources = order.Sheet.Resources.ToList();
                    order.Sheet.Resources.Clear();
                    foreach (var r in resources)
                    {
                        order.Sheet.Resources.Add(new TcCutSheetFileResourcePackage { Id = mStore.StoreResource(r.Id, r.FilePath, r.Stream), ResourceType = r.ResourceType, FilePath = r.FilePath, IsLink = r.IsLink });
                    }
                }

                int index = mStore.CutJobs.IndexOf(mStore.CutJobs.FirstOrDefault(c => c.Id == cutJob.Id));
                if (index < 0)
                {
                    mStore.CutJobs.Add(cutJob);
                }
                else
                {
                    mStore.CutJobs[index] = cutJob;
                }

                TcFabStore.Print("UpdateCutJobTemplate " + cutJob.Id + " '" + cutJob.Name + "'" + (cutJob.RawMaterial == null ? string.Empty : " raw material " + cutJob.RawMaterial.Id)
                    + " sheets: " + string.Join(", ", cutJob.Details.CutJobSolution.SheetOrders.Select(o => o.SheetRepetition + "x [" + TcFabStore.Describe(o.Sheet.Resources) + "]")));
            }
        }

        public void ProcessCutJobWithAutoWork(TiCutJob job, string action)
        {
            lock (mStore.SyncRoot)
            {
                TcCutJob stored = mStore.CutJobs.First(c => c.Id == job.Id);
                stored.AutoWork.Add(action);
                TcFabStore.Print("ProcessCutJobWithAutoWork " + stored.Id + " '" + stored.Name + "' " + action);
            }
        }
    }
}
