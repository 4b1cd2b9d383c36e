/*
 * Translates design control tasks read from a Ttng document into work tasks that the task
 * framework can queue. The constructor fills the inherited mConverter table with uppercase task
 * type names mapped to converter methods. TcTaskCreator uppercases a request's type ID, looks the
 * method up there and calls it with the request's param. A converter casts the generic param to
 * its concrete type, copies the values it needs into a framework task param, and returns a
 * TsWorkTask with a fresh TcTaskToken and the framework task ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valdano.DradaRio.AppFW.BaseFramework;
using Valdano.DradaRio.ApplicationDataSessionInfra;
using Valdano.DradaRio.Common.ServiceFacadeUtilityInterface.BendLibrary;
using Valdano.DradaRio.Common.ServiceFacadeUtilityInterface.ToolLibrary;
using Valdano.DradaRio.Common.TtngReadWriteInterface.ControlTasks;
using Valdano.DradaRio.CoreComponents.Interface.TaskFramework;
using Valdano.DradaRio.FadInterface.Design;
using Valdano.DradaRio.ProcessDataModel;
using Valdano.DradaRio.SystemFW.Helper;
using Valdano.DradaRio.TaskFramework;
using Valdano.DradaRio.TechnologyUtility;
using Valdano.DradaRio.ValdanoTechInfraInterface;

namespace Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.WorkFacade.InputProcessing
{
    internal partial class TcDesignTaskConverter : TcTaskConverterBase
    {
        public TcDesignTaskConverter()
        {
            // Keys are stored uppercase because TcTaskCreator uppercases the identifier before the
            // lookup, so a document may spell a task type in any case; a key written in mixed case
            // would never match. An entry here is reached only if the same name is also in
            // TcDesignTaskCreator.GetSupportedTasks, since GetAllTasks filters on that list first.
            mConverter =
                new Dictionary<string, Func<TcControlTaskParam, TsWorkTask>>
                    {
                        { "Set_Part_Name".ToUpperInvariant(), SetPartNameTaskConvertor },
                        {
                            "Set_Part_Description".ToUpperInvariant(),
                            SetPartDescriptionTaskConvertor
                        },
                        { "Set_Part_FabId".ToUpperInvariant(), SetPartFabIdTaskConvertor },
                        { "Set_Material".ToUpperInvariant(), SetMaterialTaskConverter },
                        { "Set_RawMaterial".ToUpperInvariant(), RawMaterialTaskConvertor },
                        {
                            "Set_Design_Tool_List_Task".ToUpperInvariant(),
                            SetDesignToolListTaskConverter
                        },
                        {
                            "Dissolve_Assembly".ToUpperInvariant(),
                            DissolveAssemblyTaskConverter
                        },
                        {
                            "Set_Design_Unfolding".ToUpperInvariant(), SetUnfoldingTaskConverter
                        },
                        {
                            "Update_Design_With_Unfolding_Changed_by_Bend".ToUpperInvariant(),
                            SetBendMetadataTask
                        }
                    };
        }

        /// <summary>
        /// Maps the bend allowance type of the request onto the unfold strategy of the technology
        /// data, one case per type; for example BAT_K_FACTOR_BY_BEND_TABLE becomes
        /// KFactorFromBendTable.
        /// </summary>
        private static TeUnfoldStrategyType GetUnfoldStrategy(TePartDesignBendAllowanceType unfoldStrategy)
        {
            switch (unfoldStrategy)
            {
                case TePartDesignBendAllowanceType.BAT_ALLOWANCE:
                    return TeUnfoldStrategyType.AllowanceParameter;

                case TePartDesignBendAllowanceType.BAT_K_FACTOR:
                    return TeUnfoldStrategyType.KFactor;

                case TePartDesignBendAllowanceType.BAT_ALLOWANCE_BY_BEND_TABLE:
                    return TeUnfoldStrategyType.AllowanceFromBendTable;

                case TePartDesignBendAllowanceType.BAT_K_FACTOR_BY_BEND_TABLE:
                    return TeUnfoldStrategyType.KFactorFromBendTable;
            }

            // Any value not matched above falls back to KFactor rather than throwing.
            return TeUnfoldStrategyType.KFactor;
        }

        private TsWorkTask SetUnfoldingTaskConverter(TcControlTaskParam controlTaskParam)
        {
            var setDesignUnfoldingTaskParam = controlTaskParam as TcSetDesignUnfoldingTaskParam;
            // Without a tool list in the request the name "<All Tools>" is sent, so a null
            // ToolList does not stop the conversion.
            var toolListName = "<All Tools>";
            if (setDesignUnfoldingTaskParam.ToolList != null)
            {
                toolListName = setDesignUnfoldingTaskParam.ToolList.Name;
            }

            var unfoldStrategyType = GetUnfoldStrategy(setDesignUnfoldingTaskParam.BendAllowanceType);

            var setTechDataParam = new TcSetTechnologyDataParam(
                unfoldStrategyType,
                Convert.ToDouble(setDesignUnfoldingTaskParam.KFactor),
                toolListName);

            // A new TcTaskToken is made for each task because TcWorkTaskExecutor queues the task
            // with this token and later reads the task's status by it.
            return new TsWorkTask
                       {
                           TaskToken = new TcTaskToken(true),
                           TaskId = new TcTaskTypeIdentification("Set_Design_Unfolding"),
                           TaskParam = setTechDataParam
                       };
        }

        /// <summary>
        /// The request's param is ignored: the work task has only an ID and a token, and its ID is
        /// Dissolve_Assembly_Cmd_Task rather than the request's Dissolve_Assembly.
        /// </summary>
        private TsWorkTask DissolveAssemblyTaskConverter(TcControlTaskParam controlTaskParam)
        {
            return new TsWorkTask
                       {
                           TaskToken = new TcTaskToken(true),
                           TaskId = new TcTaskTypeIdentification("Dissolve_Assembly_Cmd_Task")
                       };
        }

        private TsWorkTask RawMaterialTaskConvertor(TcControlTaskParam controlTaskParam)
        {
            // The as-cast yields null for a param of another type, and that null is what the
            // following argument check receives.
            var setRawMaterialTaskParam = controlTaskParam as TcSetRawMaterialTaskParam;
            TcExceptionUtility.CheckObjectArgumentIsNotNull(setRawMaterialTaskParam, "TcSetRawMaterialTaskParam");
            // A raw material goes through the same data-session TcSetMaterialTaskParam as
            // Set_Material, with null first and 1.0 last; only the task ID differs.
            var dataSessionEnvParam = new Valdano.DradaRio.ApplicationDataSessionInfra.TcSetMaterialTaskParam(
                null,
                setRawMaterialTaskParam.RawMaterialName,
                setRawMaterialTaskParam.RawMaterialId,
                1.0);

            return new TsWorkTask
                       {
                           TaskToken = new TcTaskToken(true),
                           TaskId = new TcTaskTypeIdentification("Set_RawMaterial"),
                           TaskParam = dataSessionEnvParam
                       };
        }

        private TsWorkTask SetPartNameTaskConvertor(TcControlTaskParam controlTaskParam)
        {
            var partNameTaskParam = controlTaskParam as TcSetPartNameTaskParam;
            TcExceptionUtility.CheckObjectArgumentIsNotNull(partNameTaskParam, "TcSetPartNameTaskParam");
            return new TsWorkTask
                       {
                           TaskToken = new TcTaskToken(true),
                           TaskId = new TcTaskTypeIdentification("Set_Part_Name"),
                           TaskParam = new TcPartNameTaskParam(partNameTaskParam.PartName)
                       };
        }

        private TsWorkTask SetPartDescriptionTaskConvertor(TcControlTaskParam controlTaskParam)
        {
            var partDescriptionTaskParam = controlTaskParam as TcSetPartDescriptionTaskParam;
            TcExceptionUtility.CheckObjectArgumentIsNotNull(partDescriptionTaskParam, "TcSetPartDescriptionTaskParam");
            // The description travels in a TcPartNameTaskParam, the same param type Set_Part_Name
            // uses, so only the Set_Part_Description task ID tells the two apart.
            return new TsWorkTask
                       {
                           TaskToken = new TcTaskToken(true),
                           TaskId =
                               new TcTaskTypeIdentification(
                               "Set_Part_Description"),
                           TaskParam = new TcPartNameTaskParam(partDescriptionTaskParam.PartDescription)
                       };
        }

        private TsWorkTask SetDesignToolListTaskConverter(TcControlTaskParam controlTaskParam)
        {
            var setToollistTaskParam = controlTaskParam as TcSetDesignToollistTaskParam;
            TcExceptionUtility.CheckObjectArgumentIsNotNull(
                setToollistTaskParam,
                "TcSetToolListTaskParam");

            // The facade is fetched from the data provider factory on each call; it serves only to
            // confirm the list exists, since the task carries just the name.
            var toolUtilityFacade = TcDataProviderFactory.GetProvider<TiToolUtilityFacade>();
            var toolListName = setToollistTaskParam.Toollist.Name;
            // The == comparison is ordinal and case-sensitive, so a list stored with other casing
            // counts as missing; with duplicate names the first match suffices.
            var toolList =
                toolUtilityFacade.BendInfo<TiBendSegmentList>()
                    .FirstOrDefault(oToolInfo => oToolInfo.Name == toolListName);
            if (toolList == null)
            {
                // GetAllTasks converts eagerly with ToList, so this exception escapes that call.
                throw new ArgumentException("Tool list is not present in the data base");
            }

            return new TsWorkTask
                       {
                           TaskToken = new TcTaskToken(true),
                           TaskId =
                               new TcTaskTypeIdentification("Set_Design_Tool_List_Task"),
                           TaskParam =
                               new TcSetDesignToolListNameTaskParam(setToollistTaskParam.Toollist.Name)
                       };
        }

        private TsWorkTask SetMaterialTaskConverter(TcControlTaskParam controlTaskParam)
        {
            // Two classes share the name TcSetMaterialTaskParam, so both are spelled out in full:
            // this one is the control-task request, the one built below is the data-session param.
            var materialParameter = controlTaskParam as Valdano.DradaRio.Common.TtngReadWriteInterface.ControlTasks.TcSetMaterialTaskParam;
            
            return new TsWorkTask
                       {
                           TaskToken = new TcTaskToken(true),
                           TaskId = new TcTaskTypeIdentification("Set_Material"),
                           TaskParam = new Valdano.DradaRio.ApplicationDataSessionInfra.TcSetMaterialTaskParam(null, materialParameter.Material.Name, materialParameter.Material.Id, 1.0)
                       };
        }

        private TsWorkTask SetBendMetadataTask(TcControlTaskParam controlTaskParam)
        {
            var workTask = new TsWorkTask { TaskToken = new TcTaskToken(true) };
            var taskParam =
                controlTaskParam as TcUpdateDesignWithUnfoldingChangedByBendTaskParam;
            workTask.TaskId = new TcTaskTypeIdentification(
                "Update_Design_With_Unfolding_Changed_by_Bend");
            // Only the request's AlternativeId is forwarded, into a TcAdaptBendChangesTaskParam
            // with a null first argument.
            workTask.TaskParam = new TcAdaptBendChangesTaskParam(null, taskParam.AlternativeId);
            return workTask;
        }
    }
}
