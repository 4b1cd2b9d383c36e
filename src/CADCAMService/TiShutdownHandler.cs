/*
 * Contract for closing the tec zone, with a shutdown event, a close returning a bool, and a forced
 * variant.
 */
using System;

namespace Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.CADCAMService
{
    public interface TiShutdownHandler
    {
        event EventHandler TecZoneShuttingDown;
        bool CloseTecZone(string reason);
        void ForceCloseTecZone(string reason);
    }
}
