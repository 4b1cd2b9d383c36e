/*
 * Builds the design work tasks for one Ttng document: the Load_Design_Data task, the Draw_New_Part
 * or Import_Geometry task, and, through the inherited GetAllTasks and TcDesignTaskConverter, the
 * tasks that set part data, material, tool list and unfolding. GetDrawNewPartOrImportTask and
 * GetPartInfo remove the requests they consume from the shared mTtngDocument.Tasks list. A
 * GetAllTasks call made after them therefore no longer converts those requests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Valdano.DradaRio.ApplicationDataSessionInfra;
using Valdano.DradaRio.Common.Infrastructure.TempFiles;
using Valdano.DradaRio.Common.TtngReadWriteInterface;
using Valdano.DradaRio.Common.TtngReadWriteInterface.ControlTasks;
using Valdano.DradaRio.CoreComponents.Interface.TaskFramework;
using Valdano.DradaRio.ProcessDataModel;
using Valdano.DradaRio.SystemFW;
using Valdano.DradaRio.SystemFW.Helper;

namespace Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.WorkFacade.InputProcessing
{
    internal class TcDesignTaskCreator : TcTaskCreator
    {
        public TcDesignTaskCreator(TiTtngDocument ttngDocument)
            : base(ttngDocument, new TcDesignTaskConverter())
        {
        }

        public TsWorkTask GetLoadDataTask(TcDataLoaderBase dataLoader, Guid token)
        {
            var taskId = new TcTaskTypeIdentification("Load_Design_Data");
            // The load task starts with an empty PDM object list and carries the loader and the
            // caller's token; Load_Design_Data is not a supported name, so only this method
            // produces it.
            var taskParam = new TcLoadDataTaskParam(new List<TcPDMObject>(), dataLoader, token);
            return new TsWorkTask { TaskId = taskId, TaskParam = taskParam, TaskToken = new TcTaskToken(true) };
        }

        public TsWorkTask GetDrawNewPartOrImportTask(
            string partName,
            long fabDocumentId,
            string fabDocumentName)
        {
            // A given part name gets an empty description; only for a null or empty name are both
            // values taken from the document's Set_Part_Name and Set_Part_Description requests,
            // which are then removed.
            var partInfo = new Tuple<string, string>(partName, string.Empty);
            if (string.IsNullOrEmpty(partName))
            {
                partInfo = GetPartInfo();
            }

            // The type ID is matched regardless of case, and the first Import_Geometry request
            // decides between importing and drawing a new part.
            var importGeometryTask =
                mTtngDocument.Tasks.FirstOrDefault(
                    t => t.TaskTypeID.ToUpperInvariant() == "Import_Geometry".ToUpperInvariant());
            if (importGeometryTask == null)
            {
                var taskId = new TcTaskTypeIdentification("Draw_New_Part");
                var taskParam = new TcDrawNewTaskParam(
                    new List<TcPDMObject>(),
                    partInfo,
                    null,
                    fabDocumentId,
                    fabDocumentName);
                return new TsWorkTask { TaskId = taskId, TaskParam = taskParam, TaskToken = new TcTaskToken(true) };
            }

            else
            {
                var geometryFileParam = importGeometryTask.TaskParam as Valdano.DradaRio.Common.TtngReadWriteInterface.ControlTasks.TcImportGeometryTaskParam;
                TcExceptionUtility.CheckObjectArgumentIsNotNull(geometryFileParam, "TcImportGeometryTaskParam");

                // The geometry arrives as bytes inside the request, so it is written to a temp
                // file named after the original file with the same extension, and the import task
                // gets that path.
                var tempFile = new TcTempFileFactoryProxy().CreateTempFile(
                    Path.GetFileNameWithoutExtension(geometryFileParam.GeometryFile.FileName),
                    Path.GetExtension(geometryFileParam.GeometryFile.FileName));
                tempFile.KeepFile = true;

                File.WriteAllBytes(tempFile.Path, geometryFileParam.GeometryFile.SourceStream);

                var taskId = new TcTaskTypeIdentification("Import_Geometry");
                // Only the part name, Item1, reaches the import; the description in partInfo is
                // not used on this branch.
                var taskParam = new Valdano.DradaRio.ApplicationDataSessionInfra.TcImportGeometryTaskParam(
                    null,
                    tempFile.Path,
                    string.Empty,
                    0,
                    partInfo.Item1);
                var importTask = new TsWorkTask { TaskId = taskId, TaskParam = taskParam, TaskToken = new TcTaskToken(true) };
                // The request is removed from the document only after its bytes were written, so a
                // failed write leaves it in place.
                mTtngDocument.Tasks.Remove(importGeometryTask);
                return importTask;
            }
        }

        protected override IEnumerable<string> GetSupportedTasks()
        {
            return new[]
                       {
                           "Set_Part_Name",
                           "Set_Part_Description",
                           "Set_Part_FabId",
                           "Set_Material",
                           "Set_RawMaterial",
                           "Set_Design_Tool_List_Task",
                           "Dissolve_Assembly",
                           "Dissolve_Assembly_Cmd_Task",
                           "Set_Design_Unfolding",
                           "Update_Design_With_Unfolding_Changed_by_Bend"
                       };
        }

        /// <summary>
        /// Reads the part name and description from their requests and removes both from the
        /// document, throwing InvalidOperationException when either request is absent. The name
        /// request is removed before the description is looked up, so a missing description leaves
        /// the document without its name request as well.
        /// </summary>
        private Tuple<string, string> GetPartInfo()
        {
            var partNameTask =
                mTtngDocument.Tasks.FirstOrDefault(
                    t => t.TaskTypeID.ToUpperInvariant() == "Set_Part_Name".ToUpperInvariant());
            if (partNameTask == null)
            {
                throw new InvalidOperationException(
                    "SET_PART_NAME_TASK is not existing");
            }

            var partNameTaskParam = partNameTask.TaskParam as TcSetPartNameTaskParam;
            TcExceptionUtility.CheckObjectArgumentIsNotNull(
                partNameTaskParam,
                "TcSetPartNameTaskParam is null");
            mTtngDocument.Tasks.Remove(partNameTask);

            partNameTask =
                mTtngDocument.Tasks.FirstOrDefault(
                    t => t.TaskTypeID.ToUpperInvariant() == "Set_Part_Description".ToUpperInvariant());
            if (partNameTask == null)
            {
                throw new InvalidOperationException(
                    "SET_PART_DESCRIPTION_TASK is not existing");
            }

            // Unlike the name, the description param is cast directly, so a param of another type
            // throws InvalidCastException here instead of reaching the null check.
            var partDescriptionTaskParam = (TcSetPartDescriptionTaskParam)partNameTask.TaskParam;
            TcExceptionUtility.CheckObjectArgumentIsNotNull(
                partDescriptionTaskParam,
                "TcSetPartDescriptionTaskParam is null");
            mTtngDocument.Tasks.Remove(partNameTask);

            return new Tuple<string, string>(partNameTaskParam.PartName, partDescriptionTaskParam.PartDescription);
        }
    }
}
