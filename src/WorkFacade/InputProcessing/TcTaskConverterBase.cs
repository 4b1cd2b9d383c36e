/*
 * Holds the table a task creator uses to find a converter by uppercase task type name; derived
 * converters fill mConverter and TaskConverter exposes it.
 */
using System;
using System.Collections.Generic;
using Valdano.DradaRio.Common.TtngReadWriteInterface.ControlTasks;

namespace Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.WorkFacade.InputProcessing
{
    internal class TcTaskConverterBase
    {
        protected Dictionary<string, Func<TcControlTaskParam, TsWorkTask>> mConverter;

        public IDictionary<string, Func<TcControlTaskParam, TsWorkTask>> TaskConverter => mConverter;
    }
}
