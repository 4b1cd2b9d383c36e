/*
 * Turns incoming control tasks into work tasks by looking up a converter method under the control
 * task's type name in the mConverter dictionary. Each converter casts the TcControlTaskParam to
 * the subtype it expects and rejects a null cast result. It then builds a TsWorkTask with a new
 * TcTaskToken(true), a task type id and a work parameter copied from the control parameter's
 * fields. Set_Machine and Set_ToolList both become a Replace_Alternative_Contents task that fills
 * one content argument and passes null for the other four. Set_ToolList also checks the named tool
 * list against the tool library before building its task.
 */
using System;
using System.Linq;
using Valdano.DradaRio.AppFW.BaseFramework;
using Valdano.DradaRio.ApplicationDataSessionInfra;
using Valdano.DradaRio.Common.ServiceFacadeUtilityInterface.BendLibrary;
using Valdano.DradaRio.Common.ServiceFacadeUtilityInterface.ToolLibrary;
using Valdano.DradaRio.Common.TtngDocumentUtility;
using Valdano.DradaRio.Common.TtngReadWriteInterface.ControlTasks;
using Valdano.DradaRio.Common.TtngReadWriteImpl;
using Valdano.DradaRio.CoreComponents.Interface.TaskFramework;
using Valdano.DradaRio.SystemFW.Helper;
using Valdano.DradaRio.TechnologyUtility;

namespace Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.WorkFacade.InputProcessing
{
    class TcBendTaskConverter : TcTaskConverterBase
    {
        public TcBendTaskConverter()
        {
            // Keys are stored upper-cased with ToUpperInvariant, so "Set_Machine" is stored as
            // "SET_MACHINE", and a lookup name must be upper-cased the same way to match.
            mConverter = new System.Collections.Generic.Dictionary<string, Func<TcControlTaskParam, TsWorkTask>>
            {
                {
                    "Compute_Empty_Alternative".ToUpperInvariant(), AlternativeTaskConvertor
                },
                {
                    "Compute_Alternative".ToUpperInvariant(), CalculateAlternativeTaskConvertor
                },
                {
                    "Set_Machine".ToUpperInvariant(), SetMachineTaskConvertor
                },
                {
                    "Set_Alternative_Name".ToUpperInvariant(), SetAlternativeNameTaskConvertor
                },
                {
                    "Set_ToolList".ToUpperInvariant(), SetToolListTaskConvertor
                },
                {
                    "Change_Alternative_Compatible_Revision".ToUpperInvariant(), MakeAlternativeCompatibleTaskConverter
                },
                {
                    "Reset_Alternative_Compatible_Revision".ToUpperInvariant(), ResetAlternativeCompatibilityTaskConverter
                }
            };
        }

        private TsWorkTask AlternativeTaskConvertor(TcControlTaskParam controlTaskParam)
        {
            // The as cast yields null when the caller passes a different TcControlTaskParam
            // subtype, and the null check below rejects it before any field is read.
            var param = controlTaskParam as TcAddAlternativeTaskParam;
            TcExceptionUtility.CheckObjectArgumentIsNotNull(param, "TcAddAlternativeTaskParam");

            // Keeps the control task's own type name and forwards the alternative id, name, cell
            // info and tool list unchanged into TcComputeSpecificAlternativeParam.
            return new TsWorkTask
            {
                TaskToken = new TcTaskToken(true),
                TaskId = new TcTaskTypeIdentification("Compute_Empty_Alternative"),
                TaskParam = new TcComputeSpecificAlternativeParam(param.AlternativeId, param.AlternativeName, param.CellInfo, param.ToolList)
            };
        }

        private TsWorkTask CalculateAlternativeTaskConvertor(TcControlTaskParam controlTaskParam)
        {
            var param = controlTaskParam as TcCalculateAlternativeTaskParam;
            TcExceptionUtility.CheckObjectArgumentIsNotNull(param, "TcCalculateAlternativeTaskParam");
            // The calculate parameter carries no cell info, so one is built from 0 and
            // string.Empty to fill the constructor's cell-info argument.
            var emptyCellInfo = new TcTtngDocumentResourceFactory().CreateCellInfo(0, string.Empty);
            return new TsWorkTask
            {
                TaskToken = new TcTaskToken(true),
                TaskId = new TcTaskTypeIdentification("Compute_Alternative"),
                TaskParam = new TcComputeSpecificAlternativeParam(param.AlternativeId, emptyCellInfo)
            };
        }

        private TsWorkTask SetMachineTaskConvertor(TcControlTaskParam controlTaskParam)
        {
            var param = controlTaskParam as TcSetMachineTaskParam;
            TcExceptionUtility.CheckObjectArgumentIsNotNull(param, "TcSetMachineTaskParam");

            // Only the machine name is passed; the other four content arguments are null.
            // param.CellInfo must be non-null, or reading MachineName throws a
            // NullReferenceException.
            return new TsWorkTask
            {
                TaskToken = new TcTaskToken(true),
                TaskId = new TcTaskTypeIdentification("Replace_Alternative_Contents"),
                TaskParam = new TcReplaceAlternativeContentsTaskParam(param.AlternativeId, param.CellInfo.MachineName, null, null, null, null)
            };
        }

        private TsWorkTask SetAlternativeNameTaskConvertor(TcControlTaskParam controlTaskParam)
        {
            var param = controlTaskParam as TcSetAlternativeNameTaskParam;
            TcExceptionUtility.CheckObjectArgumentIsNotNull(param, "TcSetAlternativeNameTaskParam");
           
            return new TsWorkTask
            {
                TaskToken = new TcTaskToken(true),
                TaskId = new TcTaskTypeIdentification("Set_Alternative_Name"),
                TaskParam = new TcAlternativeNameTaskParam(param.AlternativeId, param.AlternativeName),
            };
        }

        private TsWorkTask SetToolListTaskConvertor(TcControlTaskParam controlTaskParam)
        {
            var param = controlTaskParam as TcSetToolListTaskParam;
            TcExceptionUtility.CheckObjectArgumentIsNotNull(param, "TcSetToolListTaskParam");
            // The tool library is fetched from the data provider factory on every call and is not
            // cached.
            var toolUtilityFacade = TcDataProviderFactory.GetProvider<TiToolUtilityFacade>();
            var toolListName = param.ToolList.Name;
            // Finds the first bend segment list whose Name equals the requested name exactly
            // (ordinal, case-sensitive). For example, a request for "A" against lists named "a"
            // and "B" gives null.
            var bendInfo = toolUtilityFacade.BendInfo<TiBendSegmentList>().FirstOrDefault(toolList => toolList.Name == toolListName);
            // A null or empty name is rejected even when a list with an empty name exists, and an
            // unmatched name is rejected too. In both cases an ArgumentException is thrown and no
            // task is built. param.ToolList itself must be non-null, because its Name is read
            // above.
            if (string.IsNullOrEmpty(toolListName) || bendInfo == null)
                throw new ArgumentException("Tool list is not present in the data base");
            // Only the tool list name is passed; the machine name and the remaining content
            // arguments are null.
            return new TsWorkTask
            {
                TaskToken = new TcTaskToken(true),
                TaskId = new TcTaskTypeIdentification("Replace_Alternative_Contents"),
                TaskParam = new TcReplaceAlternativeContentsTaskParam(param.AlternativeId, null, param.ToolList.Name, null, null, null)
            };
        }

        private TsWorkTask MakeAlternativeCompatibleTaskConverter(TcControlTaskParam controlTaskParam)
        {
            var param = controlTaskParam as TcMakeAlternativeCompatibleToTaskParam;
            TcExceptionUtility.CheckObjectArgumentIsNotNull(param, "TcMakeAlternativeCompatibleToTaskParam");

            // Forwards the alternative id and the requested design revision.
            return new TsWorkTask
            {
                TaskToken = new TcTaskToken(true),
                TaskId = new TcTaskTypeIdentification("Change_Alternative_Compatible_Revision"),
                TaskParam = new TcChangeAlternativeCompatibleToTaskParam(param.AlternativeId, param.DesignRevision)
            };
        }

        private TsWorkTask ResetAlternativeCompatibilityTaskConverter(TcControlTaskParam controlTaskParam)
        {
            var param = controlTaskParam as TcResetAlternativeCompatibilityToBasedOnTaskParam;
            TcExceptionUtility.CheckObjectArgumentIsNotNull(param, "TcResetAlternativeCompatibilityToBasedOnTaskParam");

            // Only the alternative id is forwarded, because the reset needs no revision value.
            return new TsWorkTask
            {
                TaskToken = new TcTaskToken(true),
                TaskId = new TcTaskTypeIdentification("Reset_Alternative_Compatible_Revision"),
                TaskParam = new TcResetAlternativeCompatibleToTaskParam(param.AlternativeId)
            };
        }
    }
}
