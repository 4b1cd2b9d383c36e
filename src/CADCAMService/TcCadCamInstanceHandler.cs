/*
 * Presents this process to a CAD/CAM instance pool. It describes itself by pool name with
 * processing type "Bend", reports its product version from the assembly version string, and
 * forwards shutdown requests to the injected shutdown handler. CheckAlive and ConfigureMachine
 * accept their arguments and do nothing.
 */
using System;
using System.Collections.Generic;
using Valdano.DradaRio.Common.BaseConnector.BaseService;
using Valdano.DradaRio.Common.CadCamConnector.CadCamService;
using Valdano.DradaRio.SystemFW.Helper;

namespace Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.CADCAMService
{
    public class TcCadCamInstanceHandler : TiCadCamInstanceHandler, TiInstanceHandler
    {
        private readonly string mPoolName;
        private readonly TiShutdownHandler mShutdownHandler;

        public TcCadCamInstanceHandler(string poolName, TiShutdownHandler shutdownHandler)
        {
            mPoolName = poolName;
            mShutdownHandler = shutdownHandler;
        }

        public bool Shutdown(string reason)
        {
            // The result comes from the shutdown handler; with TcAutomaticShutdownHandler it is
            // true before the shutdown has actually happened.
            return mShutdownHandler.CloseTecZone(reason);
        }

        public IDictionary<string, string> GetDescription()
        {
            return new Dictionary<string, string>
            {
                {"AutoTecPoolName", mPoolName},
                {"AutoTecProcessingType", "Bend"}
            };
        }

        public Version GetProductVersion()
        {
            // The Version constructor throws if the assembly version string is not in version
            // format.
            return new Version(TcAssemblyHelper.AssemblyVersion);
        }

        public void CheckAlive(TimeSpan tryTime)
        {
        }

        public void ConfigureMachine(string displayName, string machineName, int machineType,
            string controlName, int controlType)
        {
        }
    }
}
