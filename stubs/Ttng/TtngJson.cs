// Stand-in for the TTNG job document file format: one plain UTF-8 JSON text, read and written here.
// Document: {"WorkPart":{"Name":"P-1001"}, "Tasks":[task...], "WorkResults":null | {"GeometryAsDesignedResult":{"Values":{..}} | null,
//   "AlternativeResults":[{"Id":"<guid>","Values":{"k":"v"},"NcFiles":[{"FileName":"a.nc","Content":"<base64>"}],"SetupReports":[same]}]}}
// Task (also each entry of an action stream, which is a JSON array of tasks): {"TaskTypeID":"Set_Material","Parameters":{...}};
// the type id is matched ignoring case, unknown ids keep their Parameters as they are. Parameters per type id
// (AlternativeId is a Guid string, CellInfo = {"CellId":0,"MachineName":"M1"}, ToolList/Toollist = {"Name":"TL"}):
//   Compute_Empty_Alternative {AlternativeId, AlternativeName, CellInfo, ToolList}   Compute_Alternative {AlternativeId}
//   Set_Machine {AlternativeId, CellInfo}   Set_Alternative_Name {AlternativeId, AlternativeName}   Set_ToolList {AlternativeId, ToolList}
//   Change_Alternative_Compatible_Revision {AlternativeId, DesignRevision:int}   Reset_Alternative_Compatible_Revision {AlternativeId}
//   Update_Design_With_Unfolding_Changed_by_Bend {AlternativeId}   Set_Part_Name {PartName}   Set_Part_FabId {PartFabId}   Set_Part_Description {PartDescription}
//   Set_Material {Material:{Id:long,Name}}   Set_RawMaterial {RawMaterialName, RawMaterialId:long}   Set_Design_Tool_List_Task {Toollist}
//   Set_Design_Unfolding {ToolList (may be null), BendAllowanceType:"BAT_K_FACTOR"|"BAT_ALLOWANCE"|"BAT_ALLOWANCE_BY_BEND_TABLE"|
//     "BAT_K_FACTOR_BY_BEND_TABLE"|"BAT_NONE", KFactor:double}   Import_Geometry {GeometryFile:{FileName, SourceStream:"<base64>"}}
//   Dissolve_Assembly and any other id: free-form object.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Valdano.DradaRio.Common.TtngReadWriteImpl;
using Valdano.DradaRio.Common.TtngReadWriteInterface;
using Valdano.DradaRio.Common.TtngReadWriteInterface.ControlTasks;

namespace Valdano.DradaRio.Common.TtngDocumentUtility
{
    public static class TcTtngJson
    {
        private static readonly Dictionary<string, Type> mParamTypes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            { "Compute_Empty_Alternative", typeof(TcAddAlternativeTaskParam) },
            { "Compute_Alternative", typeof(TcCalculateAlternativeTaskParam) },
            { "Set_Machine", typeof(TcSetMachineTaskParam) },
            { "Set_Alternative_Name", typeof(TcSetAlternativeNameTaskParam) },
            { "Set_ToolList", typeof(TcSetToolListTaskParam) },
            { "Change_Alternative_Compatible_Revision", typeof(TcMakeAlternativeCompatibleToTaskParam) },
            { "Reset_Alternative_Compatible_Revision", typeof(TcResetAlternativeCompatibilityToBasedOnTaskParam) },
            { "Update_Design_With_Unfolding_Changed_by_Bend", typeof(TcUpdateDesignWithUnfoldingChangedByBendTaskParam) },
            { "Set_Part_Name", typeof(TcSetPartNameTaskParam) },
            { "Set_Part_FabId", typeof(TcSetPartFabIdTaskParam) },
            { "Set_Part_Description", typeof(TcSetPartDescriptionTaskParam) },
            { "Set_Material", typeof(TcSetMaterialTaskParam) },
            { "Set_RawMaterial", typeof(TcSetRawMaterialTaskParam) },
            { "Set_Design_Tool_List_Task", typeof(TcSetDesignToollistTaskParam) },
            { "Set_Design_Unfolding", typeof(TcSetDesignUnfoldingTaskParam) },
            { "Import_Geometry", typeof(TcImportGeometryTaskParam) }
        };

        private static readonly JsonSerializer mSerializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            Converters = { new StringEnumConverter() },
            NullValueHandling = NullValueHandling.Ignore
        });

        public static byte[] Write(TiTtngDocument document)
        {
            var root = new JObject
            {
                ["WorkPart"] = new JObject { ["Name"] = document.WorkPart.Name },
                ["Tasks"] = WriteTasks(document.Tasks),
                ["WorkResults"] = document.WorkResults == null ? JValue.CreateNull() : JObject.FromObject(document.WorkResults, mSerializer)
            };
            return new UTF8Encoding(false).GetBytes(root.ToString(Formatting.Indented));
        }

        public static TcTtngDocument Read(byte[] file)
        {
            try
            {
                JObject root;
                using (var reader = new StreamReader(new MemoryStream(file), Encoding.UTF8, true))
                {
                    root = JObject.Parse(reader.ReadToEnd());
                }

                if (!(root["WorkPart"] is JObject workPart))
                {
                    throw new InvalidDataException("no WorkPart");
                }

                var document = new TcTtngDocument((string)workPart["Name"]);
                foreach (var task in ReadTasks(root["Tasks"] as JArray ?? new JArray()))
                {
                    document.Tasks.Add(task);
                }

                if (root["WorkResults"] is JObject results)
                {
                    document.WorkResults = results.ToObject<TcWorkResults>(mSerializer);
                }

                return document;
            }
            catch (Exception exception) when (exception is JsonException || exception is InvalidDataException
                                             || exception is ArgumentException || exception is FormatException || exception is InvalidCastException)
            {
                throw new InvalidDataException("The data is not a readable TTNG document: " + exception.Message, exception);
            }
        }

        public static IList<TcControlTask> ReadActionStream(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return new List<TcControlTask>();
            }

            try
            {
                return ReadTasks(JArray.Parse(json));
            }
            catch (Exception exception) when (exception is JsonException || exception is ArgumentException || exception is FormatException || exception is InvalidCastException)
            {
                throw new InvalidDataException("The action stream is not a readable list of control tasks: " + exception.Message, exception);
            }
        }

        public static JArray WriteTasks(IEnumerable<TcControlTask> tasks)
        {
            return new JArray(tasks.Select(task => new JObject
            {
                ["TaskTypeID"] = task.TaskTypeID,
                ["Parameters"] = task.TaskParam is TcGenericControlTaskParam generic
                    ? (JObject)generic.Parameters.DeepClone()
                    : task.TaskParam == null ? new JObject() : JObject.FromObject(task.TaskParam, mSerializer)
            }));
        }

        public static IList<TcControlTask> ReadTasks(JArray tasks)
        {
            var result = new List<TcControlTask>();
            foreach (JObject task in tasks)
            {
                var typeId = (string)task["TaskTypeID"];
                if (string.IsNullOrEmpty(typeId))
                {
                    throw new InvalidDataException("a control task has no TaskTypeID");
                }

                var parameters = task["Parameters"] as JObject ?? new JObject();
                TcControlTaskParam param = mParamTypes.TryGetValue(typeId, out Type type)
                    ? (TcControlTaskParam)parameters.ToObject(type, mSerializer)
                    : new TcGenericControlTaskParam { Parameters = parameters };
                result.Add(new TcControlTask { TaskTypeID = typeId, TaskParam = param });
            }

            return result;
        }
    }
}
