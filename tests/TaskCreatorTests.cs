/*
 * Builds job documents from control tasks and checks what TcDesignTaskCreator and
 * TcBendTaskCreator turn them into. The checks cover which task ids survive and in what order, how
 * each parameter maps onto its work-task parameter, which inputs are refused, and how the design
 * creator chooses between importing geometry and drawing a new part. The FAB store is reset to the
 * test's fab folder before each test. Document and Task assemble the input tasks in the order
 * given.
 */
using System;
using System.IO;
using System.Linq;
using Valdano.DradaRio.ApplicationDataSessionInfra;
using Valdano.DradaRio.Common.ServiceFacadeInterface;
using Valdano.DradaRio.Common.TtngReadWriteImpl;
using Valdano.DradaRio.Common.TtngReadWriteInterface;
using Valdano.DradaRio.Common.TtngReadWriteInterface.ControlTasks;
using Valdano.DradaRio.ProcessDataModel;
using Valdano.DradaRio.ValdanoTechInfraInterface;
using Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.WorkFacade.InputProcessing;
using Xunit;
using ControlTasks = Valdano.DradaRio.Common.TtngReadWriteInterface.ControlTasks;

namespace LanmeVik.Tests
{
    /// <summary>Control tasks of a job document turned into work tasks by the design and bend task creators.</summary>
    public class TaskCreatorTests
    {
        /// <summary>
        /// Static, so all tests in a run share one id. It lets the id given to the Set_Machine,
        /// Set_ToolList and Compute tasks be compared with the ids in the results.
        /// </summary>
        private static readonly Guid Alternative = Guid.NewGuid();

        public TaskCreatorTests()
        {
            // xUnit creates a new instance for each test, so this reset runs before every test and
            // no test sees FAB state left by another.
            TcFabStore.Instance.Reset(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fab"));
        }

        private static TiTtngDocument Document(params TcControlTask[] tasks)
        {
            // Tasks keep the order in which they are passed, and the creators' output is checked
            // against that order.
            var document = new TcTtngDocumentResourceFactory().CreateTtngDocument(string.Empty);
            foreach (var task in tasks)
            {
                document.Tasks.Add(task);
            }

            return document;
        }

        private static TcControlTask Task(string id, TcControlTaskParam param) =>
            new TcControlTask { TaskTypeID = id, TaskParam = param };

        [Fact]
        public void DesignTasksKeepDocumentOrder_SkipOtherTasks_AndCheckTheirInput()
        {
            var document = Document(
                Task("Set_Material", new ControlTasks.TcSetMaterialTaskParam { Material = new TcMaterial { Id = 3, Name = "1.4301" } }),
                Task("Set_Machine", new TcSetMachineTaskParam { AlternativeId = Alternative }),
                Task("Set_Part_Name", new TcSetPartNameTaskParam { PartName = "Bracket" }),
                Task("Set_Part_FabId", new TcSetPartFabIdTaskParam { PartFabId = "1001" }),
                Task("Set_RawMaterial", new TcSetRawMaterialTaskParam { RawMaterialName = "S235-2", RawMaterialId = 7 }),
                Task("Set_Design_Tool_List_Task", new TcSetDesignToollistTaskParam { Toollist = new TcToolList { Name = "Fine" } }));

            // Set_Machine is absent from the expected ids, so the design creator skips it and
            // keeps the rest in document order. The indexes below are positions in that shortened
            // list.
            var tasks = new TcDesignTaskCreator(document).GetAllTasks().ToList();

            Assert.Equal(new[] { "Set_Material", "Set_Part_Name", "Set_Part_FabId", "Set_RawMaterial", "Set_Design_Tool_List_Task" },
                tasks.Select(t => t.TaskId.TaskTypeID));
            // The material maps Name to MaterialName and Id to MaterialId, here "1.4301" and 3.
            var material = (Valdano.DradaRio.ApplicationDataSessionInfra.TcSetMaterialTaskParam)tasks[0].TaskParam;
            Assert.Equal("1.4301", material.MaterialName);
            Assert.Equal(3, material.MaterialId);
            Assert.Equal("Bracket", ((TcPartNameTaskParam)tasks[1].TaskParam).Name);
            // Part name and FAB id both become TcPartNameTaskParam, with the FAB id carried as the
            // string "1001" in Name.
            Assert.Equal("1001", ((TcPartNameTaskParam)tasks[2].TaskParam).Name);
            // The raw material also becomes a material parameter, taking RawMaterialId 7 as its
            // MaterialId.
            Assert.Equal(7, ((Valdano.DradaRio.ApplicationDataSessionInfra.TcSetMaterialTaskParam)tasks[3].TaskParam).MaterialId);
            Assert.Equal("Fine", ((TcSetDesignToolListNameTaskParam)tasks[4].TaskParam).ToolListName);

            // A tool list that the tool library does not hold is refused.
            var unknownToolList = Document(Task("Set_Design_Tool_List_Task",
                new TcSetDesignToollistTaskParam { Toollist = new TcToolList { Name = "NoSuchList" } }));
            // Assert.Throws only calls GetAllTasks and does not enumerate the sequence it returns.
            // The check therefore has to throw during the call itself; a deferred check would make
            // these asserts fail.
            Assert.Throws<ArgumentException>(() => new TcDesignTaskCreator(unknownToolList).GetAllTasks());

            // A supported id that has no converter is reported as not supported.
            var noConverter = Document(Task("Dissolve_Assembly_Cmd_Task", new TcControlTaskParam()));
            Assert.Throws<InvalidOperationException>(() => new TcDesignTaskCreator(noConverter).GetAllTasks());
        }

        [Theory]
        [InlineData(TePartDesignBendAllowanceType.BAT_ALLOWANCE, TeUnfoldStrategyType.AllowanceParameter)]
        [InlineData(TePartDesignBendAllowanceType.BAT_K_FACTOR, TeUnfoldStrategyType.KFactor)]
        [InlineData(TePartDesignBendAllowanceType.BAT_ALLOWANCE_BY_BEND_TABLE, TeUnfoldStrategyType.AllowanceFromBendTable)]
        [InlineData(TePartDesignBendAllowanceType.BAT_K_FACTOR_BY_BEND_TABLE, TeUnfoldStrategyType.KFactorFromBendTable)]
        [InlineData(TePartDesignBendAllowanceType.BAT_NONE, TeUnfoldStrategyType.KFactor)]
        public void BendAllowanceTypeSelectsTheUnfoldStrategy(TePartDesignBendAllowanceType allowance, TeUnfoldStrategyType expected)
        {
            // Each row feeds one allowance type with a K factor of 0.42. BAT_NONE falls back to
            // KFactor, the same strategy as BAT_K_FACTOR.
            var document = Document(Task("Set_Design_Unfolding",
                new TcSetDesignUnfoldingTaskParam { BendAllowanceType = allowance, KFactor = 0.42 }));

            // Single fails unless exactly one task is produced, so one unfolding task yields
            // exactly one technology-data task.
            var param = (TcSetTechnologyDataParam)new TcDesignTaskCreator(document).GetAllTasks().Single().TaskParam;

            Assert.Equal(expected, param.UnfoldStrategy);
            Assert.Equal(0.42, param.KFactor);
            // No tool-list task is in the document, yet the result still names "<All Tools>".
            Assert.Equal("<All Tools>", param.ToolListName);
        }

        [Fact]
        public void ImportGeometryGoesToATempFile_OtherwiseANewPartIsDrawnFromTheDocumentsName()
        {
            var bytes = new byte[] { 1, 2, 3, 4 };
            var document = Document(Task("Import_Geometry",
                new ControlTasks.TcImportGeometryTaskParam { GeometryFile = new TcGeometryFile { FileName = "plate.geo", SourceStream = bytes } }));

            // The import task is found in the document and its bytes are written to a file that
            // keeps the ".geo" extension of FileName. The task is then taken out of the document,
            // which is left empty.
            var import = new TcDesignTaskCreator(document).GetDrawNewPartOrImportTask("Plate", 1002, "Plate");

            Assert.Equal("Import_Geometry", import.TaskId.TaskTypeID);
            var param = (Valdano.DradaRio.ApplicationDataSessionInfra.TcImportGeometryTaskParam)import.TaskParam;
            Assert.Equal(".geo", Path.GetExtension(param.FilePath));
            // The file holds exactly the four bytes given, so the stream is written unchanged.
            Assert.Equal(bytes, File.ReadAllBytes(param.FilePath));
            Assert.Equal("Plate", param.PartName);
            Assert.Empty(document.Tasks);

            var named = Document(
                Task("Set_Part_Name", new TcSetPartNameTaskParam { PartName = "Angle" }),
                Task("Set_Part_Description", new TcSetPartDescriptionTaskParam { PartDescription = "90 degrees" }));
            // With no import task present, the part name and description tasks are read into a
            // Draw_New_Part task and removed from the document.
            var draw = new TcDesignTaskCreator(named).GetDrawNewPartOrImportTask(string.Empty, 1002, "Angle");
            Assert.Equal("Draw_New_Part", draw.TaskId.TaskTypeID);
            Assert.Equal(Tuple.Create("Angle", "90 degrees"), ((TcDrawNewTaskParam)draw.TaskParam).PartInfo);
            Assert.Empty(named.Tasks);
            // An empty document with a null first argument has nothing to import or draw from, and
            // the call throws.
            Assert.Throws<InvalidOperationException>(() => new TcDesignTaskCreator(Document()).GetDrawNewPartOrImportTask(null, 1, "x"));
        }

        [Fact]
        public void BendTasksBecomeAlternativeWorkTasks()
        {
            // The cell's name, "Press-A", is what later appears as the machine name.
            var cell = new TcTtngDocumentResourceFactory().CreateCellInfo(2, "Press-A");
            var document = Document(
                Task("Compute_Empty_Alternative", new TcAddAlternativeTaskParam { AlternativeId = Alternative, AlternativeName = "A1", CellInfo = cell, ToolList = new TcToolList { Name = "Standard" } }),
                Task("Set_Part_Name", new TcSetPartNameTaskParam { PartName = "ignored" }),
                Task("Set_Machine", new TcSetMachineTaskParam { AlternativeId = Alternative, CellInfo = cell }),
                Task("Set_ToolList", new TcSetToolListTaskParam { AlternativeId = Alternative, ToolList = new TcToolList { Name = "Heavy" } }),
                Task("Compute_Alternative", new TcCalculateAlternativeTaskParam { AlternativeId = Alternative }));

            // Set_Part_Name drops out, and each bend task maps to one work task in document order.
            // Set_Machine and Set_ToolList both become Replace_Alternative_Contents.
            var tasks = new TcBendTaskCreator(document).GetAllTasks().ToList();

            Assert.Equal(new[] { "Compute_Empty_Alternative", "Replace_Alternative_Contents", "Replace_Alternative_Contents", "Compute_Alternative" },
                tasks.Select(t => t.TaskId.TaskTypeID));
            Assert.Equal("A1", ((TcComputeSpecificAlternativeParam)tasks[0].TaskParam).AlternativeName);
            var machine = (TcReplaceAlternativeContentsTaskParam)tasks[1].TaskParam;
            // Replacing the machine leaves ToolListName null, so that task changes only the
            // machine; the next task changes only the tool list.
            Assert.Equal(Tuple.Create(Alternative, "Press-A", (string)null), Tuple.Create(machine.AlternativeId, machine.MachineName, machine.ToolListName));
            Assert.Equal("Heavy", ((TcReplaceAlternativeContentsTaskParam)tasks[2].TaskParam).ToolListName);
            Assert.Equal(Alternative, ((TcComputeSpecificAlternativeParam)tasks[3].TaskParam).AlternativeId);

            var unknownToolList = Document(Task("Set_ToolList", new TcSetToolListTaskParam { AlternativeId = Alternative, ToolList = new TcToolList { Name = "NoSuchList" } }));
            Assert.Throws<ArgumentException>(() => new TcBendTaskCreator(unknownToolList).GetAllTasks());

            var wrongParam = Document(Task("Set_Machine", new TcSetPartNameTaskParam()));
            // A Set_Machine task carrying a part-name parameter is refused. ThrowsAny also accepts
            // any type derived from ArgumentException.
            Assert.ThrowsAny<ArgumentException>(() => new TcBendTaskCreator(wrongParam).GetAllTasks());
        }
    }
}
