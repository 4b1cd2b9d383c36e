/*
 * Turns the requests of a Ttng document into work tasks: GetAllTasks keeps the requests whose type
 * ID is in the derived class's GetSupportedTasks list and hands each to the converter found by its
 * uppercased type ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valdano.DradaRio.Common.TtngReadWriteInterface;
using Valdano.DradaRio.Common.TtngReadWriteInterface.ControlTasks;
using Valdano.DradaRio.CoreComponents.Interface.TaskFramework;

namespace Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.WorkFacade.InputProcessing
{
    internal abstract class TcTaskCreator
    {
        protected readonly TiTtngDocument mTtngDocument;
        private readonly TcTaskConverterBase mTaskConverter;

        protected TcTaskCreator(
            TiTtngDocument ttngDocument,
            TcTaskConverterBase taskConverter)
        {
            mTtngDocument = ttngDocument;
            mTaskConverter = taskConverter;
        }

        public IEnumerable<TsWorkTask> GetAllTasks()
        {
            // Contains compares exactly, so a request must match a listed name's casing to pass
            // this filter, while the converter lookup ignores case. Results without a TaskId are
            // dropped, and ToList runs every converter now, so a converter's exception escapes
            // this call.
            return
                mTtngDocument.Tasks.Where(
                    request => GetSupportedTasks().Contains(request.TaskTypeID)).Select(
                        request => CreateTaskInformation(request.TaskTypeID, request.TaskParam)).Where(
                            workTask => workTask.TaskId != null).ToList();
        }

        protected abstract IEnumerable<string> GetSupportedTasks();

        private TsWorkTask CreateTaskInformation(
            string taskIdentifier,
            TcControlTaskParam controlTaskParam)
        {
            Func<TcControlTaskParam, TsWorkTask> taskConverter;
            mTaskConverter.TaskConverter.TryGetValue(taskIdentifier.ToUpperInvariant(), out taskConverter);
            if (taskConverter != null)
            {
                return taskConverter(controlTaskParam);
            }

            // A supported name with no converter entry lands here and aborts the whole GetAllTasks
            // call.
            throw new InvalidOperationException($"Task not supported in work: {taskIdentifier}");
        }
    }
}
