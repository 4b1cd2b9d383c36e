using Valdano.DradaRio.Common.TtngReadWriteInterface.ControlTasks;
using Valdano.DradaRio.CoreComponents.Interface.TaskFramework;
using Valdano.DradaRio.ProcessDataModel;
using Valdano.DradaRio.SystemFW.Helper;

namespace Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.WorkFacade.InputProcessing
{
    internal partial class TcDesignTaskConverter
    {
        /// <summary>
        /// The FAB id is carried in a part name parameter, like the description; only the task ID
        /// tells them apart downstream.
        /// </summary>
        private TsWorkTask SetPartFabIdTaskConvertor(TcControlTaskParam controlTaskParam)
        {
            var partFabIdTaskParam = controlTaskParam as TcSetPartFabIdTaskParam;
            TcExceptionUtility.CheckObjectArgumentIsNotNull(partFabIdTaskParam, "TcSetPartFabIdTaskParam");
            return new TsWorkTask
                       {
                           TaskToken = new TcTaskToken(true),
                           TaskId = new TcTaskTypeIdentification("Set_Part_FabId"),
                           TaskParam = new TcPartNameTaskParam(partFabIdTaskParam.PartFabId)
                       };
        }
    }
}
