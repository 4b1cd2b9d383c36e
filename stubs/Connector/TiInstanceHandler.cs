// Stand-in for the base connector's instance handler contract: what a pooled instance answers to FAB.
using System;
using System.Collections.Generic;

namespace Valdano.DradaRio.Common.BaseConnector.BaseService
{
    public interface TiInstanceHandler
    {
        bool Shutdown(string reason);

        IDictionary<string, string> GetDescription();

        Version GetProductVersion();

        void CheckAlive(TimeSpan tryTime);
    }
}
