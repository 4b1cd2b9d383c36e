// Stand-in for the manufacturing server (FAB): one in-memory store per process, seeded from a folder (fab.json).
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Valdano.DradaRio.FabWcfContract;
using Valdano.DradaRio.FabWcfContract.Cut;
using Valdano.DradaRio.FadInterface;
using Valdano.DradaRio.FadInterface.Bend;
using Valdano.DradaRio.FadInterface.Cut;
using Valdano.DradaRio.FadInterface.Design;
using Valdano.DradaRio.FadInterface.PartsLabelling;

namespace Valdano.DradaRio.Common.ServiceFacadeInterface
{
    public class TcFabStore
    {
        private static TcFabStore sInstance;
        private readonly Dictionary<long, TcFileResource> mResources = new Dictionary<long, TcFileResource>();
        private readonly Dictionary<long, TcPart> mCreatedParts = new Dictionary<long, TcPart>();
        private long mNextPartId;
        private long mNextResourceId;
        private long mNextCutJobId;

        public TcFabStore(string seedFolder = null)
        {
            Reset(seedFolder);
        }

        // The process's store, seeded on first use from appSettings "FabSeedFolder" (relative to the program folder).
        public static TcFabStore Instance
        {
            get
            {
                if (sInstance == null)
                {
                    string folder = ConfigurationManager.AppSettings["FabSeedFolder"];
                    sInstance = new TcFabStore(string.IsNullOrEmpty(folder) ? null : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder));
                }

                return sInstance;
            }
        }

        public object SyncRoot { get; } = new object();
        public IList<TcPart> Parts { get; } = new List<TcPart>();
        public IList<string> ToolLists { get; } = new List<string>();
        public IList<string> LabellingTemplates { get; } = new List<string>();
        public IList<TcRawMaterial> RawMaterials { get; } = new List<TcRawMaterial>();
        public IList<TcCutJob> CutJobs { get; } = new List<TcCutJob>();

        // Empties the store and, when a folder is given, loads its fab.json (resource files are relative to it).
        public void Reset(string seedFolder)
        {
            lock (SyncRoot)
            {
                Parts.Clear();
                ToolLists.Clear();
                LabellingTemplates.Clear();
                RawMaterials.Clear();
                CutJobs.Clear();
                mResources.Clear();
                mCreatedParts.Clear();
                mNextPartId = 1001;
                mNextResourceId = 5001;
                mNextCutJobId = 7001;
                if (seedFolder != null)
                {
                    Seed(seedFolder);
                }
            }
        }

        public TcPart FindPart(long id)
        {
            lock (SyncRoot)
            {
                return Parts.FirstOrDefault(p => p.Id == id);
            }
        }

        public byte[] ReadResource(long id)
        {
            lock (SyncRoot)
            {
                return mResources.TryGetValue(id, out TcFileResource resource) ? resource.Stream : null;
            }
        }

        public TcFileResource GetResource(long id)
        {
            lock (SyncRoot)
            {
                return mResources.TryGetValue(id, out TcFileResource resource) ? resource : null;
            }
        }

        public TcPart AddPart(string name, long id = 0)
        {
            lock (SyncRoot)
            {
                var part = new TcPart { Id = id > 0 ? id : mNextPartId, Name = name, Description = name };
                mNextPartId = Math.Max(mNextPartId, part.Id + 1);
                Parts.Add(part);
                return part;
            }
        }

        // Stores the bytes under a new id (or the package's own id when > 0) and returns the id.
        public long StoreResource(long id, string filePath, byte[] bytes)
        {
            lock (SyncRoot)
            {
                if (id <= 0)
                {
                    id = mNextResourceId;
                }

                mNextResourceId = Math.Max(mNextResourceId, id + 1);
                if (bytes != null || !mResources.ContainsKey(id))
                {
                    mResources[id] = new TcFileResource { FilePath = filePath, Stream = bytes };
                }
                else
                {
                    mResources[id].FilePath = filePath;
                }

                return id;
            }
        }

        public TcPartFileResourcePackage AddResource(TcPart part, TePartFileResourceTypes type, string filePath, byte[] bytes, long id = 0)
        {
            var package = new TcPartFileResourcePackage { Id = StoreResource(id, filePath, bytes), ResourceType = type, FilePath = filePath };
            part.Details.Resources.Add(package);
            return package;
        }

        // A part handed out with a new id that the store holds only once StoreCreatedPart is called for it.
        public TcPart NewPart()
        {
            lock (SyncRoot)
            {
                var part = new TcPart { Id = mNextPartId++ };
                part.Name = part.Description = "Part-" + part.Id;
                mCreatedParts[part.Id] = part;
                return part.Copy();
            }
        }

        // Stores the part that NewPart handed out with this id; null when there is none.
        public TcPart StoreCreatedPart(long id)
        {
            lock (SyncRoot)
            {
                if (!mCreatedParts.TryGetValue(id, out TcPart part))
                {
                    return null;
                }

                mCreatedParts.Remove(id);
                Parts.Add(part);
                Print("Create " + Describe(part));
                return part;
            }
        }

        public TcCutJob NewCutJob()
        {
            lock (SyncRoot)
            {
                return new TcCutJob { Id = mNextCutJobId++ };
            }
        }

        public static void Print(string line)
        {
            Console.Out.WriteLine("FAB " + line);
            Console.Out.Flush();
        }

        public static string Describe(TiPart part)
        {
            return part.Id + " '" + part.Name + "'";
        }

        public static string Describe<T>(IEnumerable<TiFileResourcePackage<T>> resources)
        {
            return string.Join(", ", resources.Select(r => r.Id + " " + r.FilePath + " (" + r.ResourceType + ")"));
        }

        private void Seed(string folder)
        {
            JObject root = JObject.Parse(File.ReadAllText(Path.Combine(folder, "fab.json")));
            Func<JToken, byte[]> read = r => File.ReadAllBytes(Path.Combine(folder, (string)r["File"]));
            Func<JToken, string> name = r => (string)r["Path"] ?? Path.GetFileName((string)r["File"]);
            foreach (string s in root["ToolLists"] ?? new JArray())
            {
                ToolLists.Add(s);
            }

            foreach (string s in root["LabellingTemplates"] ?? new JArray())
            {
                LabellingTemplates.Add(s);
            }

            foreach (JToken m in root["RawMaterials"] ?? new JArray())
            {
                RawMaterials.Add(new TcRawMaterial { Id = (long)m["Id"], Material = m["Material"]?.ToObject<TcMaterialData>() });
            }

            var subParts = new Dictionary<TcPart, JToken>();
            foreach (JToken p in root["Parts"] ?? new JArray())
            {
                TcPart part = AddPart((string)p["Name"], (long)p["Id"]);
                part.Description = (string)p["Description"] ?? part.Name;
                part.Comment = (string)p["Comment"];
                part.Customer = p["Customer"] == null ? null : new TcCustomer { Name = (string)p["Customer"] };
                part.AuthorOfLastChange = (string)p["LastAuthor"];
                part.IsAssembly = (bool?)p["IsAssembly"] ?? false;
                if (p["SubParts"] != null)
                {
                    subParts[part] = p["SubParts"];
                }

                var design = new TcPartDesign { Revision = (long?)p["Revision"] ?? 0 };
                foreach (string problem in p["Problems"] ?? new JArray())
                {
                    design.Problems.Items.Add(problem);
                }

                if (p["Labelling"] != null)
                {
                    design.PartsLabelling = new TcPartDesignLabelling
                    {
                        Template = new TcLabellingTemplate { Name = (string)p["Labelling"]["Template"] },
                        Alignment = (TePartsLabellingAlignment)Enum.Parse(typeof(TePartsLabellingAlignment), (string)p["Labelling"]["Alignment"] ?? "No")
                    };
                }

                part.Details.Design = design;
                if (p["RawMaterialId"] != null)
                {
                    TcRawMaterial raw = RawMaterials.First(m => m.Id == (long)p["RawMaterialId"]);
                    part.DesignPresetting.RawMaterial = raw;
                    part.DesignPresetting.Material = raw.Material;
                }

                foreach (string state in p["DisplayStates"] ?? new JArray())
                {
                    part.ComponentDisplayStates.Add(new TcComponentDisplayState { State = (TeGlobalState)Enum.Parse(typeof(TeGlobalState), state) });
                }

                foreach (JToken r in p["Resources"] ?? new JArray())
                {
                    AddResource(part, (TePartFileResourceTypes)Enum.Parse(typeof(TePartFileResourceTypes), (string)r["Type"]), name(r), read(r), (long?)r["Id"] ?? 0);
                }

                foreach (JToken b in p["BendSolutions"] ?? new JArray())
                {
                    var solution = new TcSinglePartBendSolution
                    {
                        SolutionGuid = Guid.Parse((string)b["Guid"]),
                        Name = (string)b["Name"],
                        BendProgrammingType = (TeBendProgrammingType)Enum.Parse(typeof(TeBendProgrammingType), (string)b["ProgrammingType"])
                    };
                    foreach (JToken r in b["Resources"] ?? new JArray())
                    {
                        solution.Resources.Add(new TcFileResourcePackage<TeSinglePartBendSolutionFileResourceTypes>
                        {
                            Id = StoreResource((long?)r["Id"] ?? 0, name(r), read(r)),
                            ResourceType = (TeSinglePartBendSolutionFileResourceTypes)Enum.Parse(typeof(TeSinglePartBendSolutionFileResourceTypes), (string)r["Type"]),
                            FilePath = name(r)
                        });
                    }

                    part.Details.BendSolutions.Add(solution);
                }
            }

            foreach (var entry in subParts)
            {
                foreach (long id in entry.Value)
                {
                    entry.Key.Details.SubParts.Add(new TcSubPart { Part = FindPart(id) });
                }
            }

            foreach (JToken c in root["CutJobs"] ?? new JArray())
            {
                var job = new TcCutJob { Id = (long)c["Id"], Name = (string)c["Name"], Description = (string)c["Description"] };
                mNextCutJobId = Math.Max(mNextCutJobId, job.Id + 1);
                if (c["RawMaterialId"] != null)
                {
                    job.RawMaterial = RawMaterials.First(m => m.Id == (long)c["RawMaterialId"]);
                }

                foreach (JToken s in c["Sheets"] ?? new JArray())
                {
                    var order = new TcCutSheetOrder { Sheet = new TcCutSheet(), SheetRepetition = (int?)s["Repetition"] ?? 1 };
                    foreach (JToken r in s["Resources"] ?? new JArray())
                    {
                        order.Sheet.Resources.Add(new TcCutSheetFileResourcePackage
                        {
                            Id = StoreResource((long?)r["Id"] ?? 0, name(r), read(r)),
                            ResourceType = (TeCutSheetFileResourceTypes)Enum.Parse(typeof(TeCutSheetFileResourceTypes), (string)r["Type"]),
                            FilePath = name(r)
                        });
                    }

                    job.Details.CutJobSolution.SheetOrders.Add(order);
                }

                CutJobs.Add(job);
            }
        }
    }
}
