/*
 * Shuts the application down on request and waits first for any CAD/CAM sessions that are still
 * open. CloseTecZone raises TecZoneShuttingDown right away. If the session manager reports an open
 * session, it shows a non-modal progress overlay on the UI thread, then chains a step that waits
 * for all calculations and disposes the overlay. The normal application shutdown is chained after
 * that. The method returns true before any of the chained work has run, and ForceCloseTecZone
 * takes exactly the same path.
 */
using System;
using Valdano.DradaRio.AppFW.ViewManagement;
using Valdano.DradaRio.Common.Infrastructure.Logging;
using Valdano.DradaRio.Common.Infrastructure.Threading.Tasks;
using Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.Properties;

namespace Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.CADCAMService
{
    public class TcAutomaticShutdownHandler : TiShutdownHandler
    {
        private readonly TcCadCamSessionManager mCadCamSessionManager;
        private readonly Valdano.DradaRio.AppFW.BaseFramework.AppFWInterface.TiApplicationShutdownService mApplicationShutdownService;

        public TcAutomaticShutdownHandler(TcCadCamSessionManager cadCamSessionManager,
            Valdano.DradaRio.AppFW.BaseFramework.AppFWInterface.TiApplicationShutdownService applicationShutdownService)
        {
            mCadCamSessionManager = cadCamSessionManager;
            mApplicationShutdownService = applicationShutdownService;
        }

        public event EventHandler TecZoneShuttingDown;

        public bool CloseTecZone(string reason)
        {
            var progressOverlayService =
                new TcProgressOverlayService(WorkFacadeResource.ShutdownAfterCalculationFinishedDialogTitle);
            // Subscribers are notified before any waiting starts, so they hear about the shutdown
            // even when it is delayed by running calculations.
            RaiseTecZoneShuttingDown();

            // An already-completed task is the starting point, so with no open session the
            // shutdown continuation is chained directly and does not wait on anything.
            var shutdownTask = TcTaskExtensions.GetPreCompletedTask();
            if (mCadCamSessionManager.IsAnySessionOpen())
            {
                shutdownTask = TcTaskExtensions.RunOnUiThread(() =>
                    {
                        progressOverlayService.ShowNonModalOverlay(
                            WorkFacadeResource.ShutdownAfterCalculationFinished);
                    })
                    .Then(
                        () =>
                        {
                            // Waiting here, inside the continuation rather than on the caller's
                            // thread, keeps CloseTecZone from blocking. The overlay is disposed
                            // only after every calculation has finished.
                            mCadCamSessionManager.WaitForAllCalculationsToComplete();
                            progressOverlayService.Dispose();
                        }, null);
            }

            // The caller's reason is passed unchanged to the application shutdown service.
            shutdownTask.Then(() => { mApplicationShutdownService.ShutdownNormally(reason); }, continueOnTaskScheduler: null);
            return true;
        }

        public void ForceCloseTecZone(string reason)
        {
            CloseTecZone(reason);
        }

        private void RaiseTecZoneShuttingDown()
        {
            // Copying the handler to a local keeps it from changing between the null check and the
            // call; the event arguments are null.
            var handler = TecZoneShuttingDown;
            handler?.Invoke(this, null);
        }
    }
}
