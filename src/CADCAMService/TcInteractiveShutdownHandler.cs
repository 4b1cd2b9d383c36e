/*
 * Shuts the application down interactively. If a modified window is visible, it brings the
 * application forward, asks whether to save, and saves all sessions on Yes. It then closes
 * sessions and windows and starts a normal shutdown on another task. Until then it cancels every
 * application exit request, removing that hook just before it exits itself. mLock and
 * mShuttingDown make the close happen at most once; later calls do nothing and return true.
 */
using System;
using System.Threading.Tasks;
using Valdano.DradaRio.AppFW.BaseFramework.AppFWInterface;
using Valdano.DradaRio.AppFW.ViewManagement;
using Valdano.DradaRio.Common.Infrastructure.Threading.Tasks;
using Valdano.DradaRio.Common.InfrastructureInterface;
using Valdano.DradaRio.CoreComponents.Interface.TaskFramework;
using Valdano.DradaRio.SpaceClaimInfra.Utilities.ApplicationWindowHandler;
using Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.Properties;

namespace Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.CADCAMService
{
    public class TcInteractiveShutdownHandler : TiShutdownHandler
    {
        private readonly TiApplicationForegroundHandler mApplicationForegroundHandler;
        private readonly TiTaskBulletin mTaskBulletin;
        private readonly TiWindowManager mWindowManager;
        private readonly TiInteractionService mInteractionService;
        private readonly TcCadCamSessionManager mCADCamSessionManager;
        private readonly TiApplicationShutdownService mApplicationShutdownService;
        private readonly object mLock = new object();
        private readonly TiApplication mApplication;
        /// <summary>
        /// Set once the close has started and never cleared.
        /// </summary>
        private bool mShuttingDown;

        public TcInteractiveShutdownHandler(TiApplicationForegroundHandler applicationForegroundHandler, TiTaskBulletin taskBulletin,
            TiWindowManager windowManager, TiInteractionService interactionService,
            TcCadCamSessionManager cadCamSessionManager, TiApplicationShutdownService applicationShutdownService,
            TiApplication application)
        {
            mApplicationForegroundHandler = applicationForegroundHandler;
            mTaskBulletin = taskBulletin;
            mWindowManager = windowManager;
            mInteractionService = interactionService;
            mCADCamSessionManager = cadCamSessionManager;
            mApplicationShutdownService = applicationShutdownService;
            mApplication = application;
            // Subscribed here, so every application exit is cancelled until StartExitApplication
            // unsubscribes.
            mApplication.ApplicationExiting += OnApplicationExit;
        }

        /// <summary>
        /// Yes saves first, No closes without saving, and Cancel aborts and returns false.
        /// </summary>
        public bool CloseTecZone(string reason)
        {
            return CloseTecZoneCore(reason,
                                    (msg, caption) =>
                                    mInteractionService.GetYesNoCancelConfirmation(msg, caption,
                                                                                   TeConfirmationIcon.Question));
        }

        /// <summary>
        /// Offers only Yes or No, so the user cannot cancel, though a failed save still stops the
        /// close. The result is discarded.
        /// </summary>
        public void ForceCloseTecZone(string reason)
        {
            CloseTecZoneCore(reason,
                             (msg, caption) =>
                             mInteractionService.GetYesNoConfirmation(msg, caption, TeConfirmationIcon.Question)
                                 ? TeConfirmationResult.Yes
                                 : TeConfirmationResult.No);
        }

        public event EventHandler TecZoneShuttingDown;

        private bool CloseTecZoneCore(string reason,
                                      Func<string, string, TeConfirmationResult> getUserConfirmationFunc)
        {
            bool isSafeToClose = true;
            lock (mLock)
            {
                if (!mShuttingDown)
                {
                    // With no modified visible window there is no prompt, and the close goes
                    // ahead.
                    if (mWindowManager.IsAnyWindowModifiedAndVisible())
                    {
                        mApplicationForegroundHandler.BringWorkToForeground();
                        TeConfirmationResult result = getUserConfirmationFunc(
                            WorkFacadeResource.SAVE_ON_WORK_ABOUT_TO_CLOSE_MSG,
                            ApplicationDataSessionInfra.Resource.DradaRio_MESSAGE_CAPTION);
                        isSafeToClose = result != TeConfirmationResult.Cancel;

                        // Blocks, still holding the lock, until the application is idle, before
                        // any save or close.
                        WaitForApplicationIdle();

                        if (result == TeConfirmationResult.Yes)
                        {
                            // If any session fails to save, the application stays open and false
                            // is returned.
                            isSafeToClose = mCADCamSessionManager.SaveAllSessions();
                        }
                    }

                    if (isSafeToClose)
                    {
                        // The order is: mark shutting down, raise the event, close sessions and
                        // windows, then exit.
                        mShuttingDown = true;
                        RaiseTecZoneShuttingDown();
                        CloseAllWindows();
                        StartExitApplication(reason);
                    }
                }
            }

            return isSafeToClose;
        }

        private void StartExitApplication(string reason)
        {
            // Unsubscribed first so the exit started below is not cancelled by OnApplicationExit.
            mApplication.ApplicationExiting -= OnApplicationExit;
            mApplicationForegroundHandler.PrepareForShutdown();
            // Started on another task, so the caller returns without waiting for the shutdown.
            TcTaskExtensions.Run(() => mApplicationShutdownService.ShutdownNormally(reason));
        }

        private void RaiseTecZoneShuttingDown()
        {
            // Reads the delegate into a local before the null check, and raises it with null event
            // args.
            EventHandler eventHandler = TecZoneShuttingDown;
            if (eventHandler != null) eventHandler(this, null);
        }

        /// <summary>
        /// Cancels every application exit while subscribed, so exit goes through CloseTecZone.
        /// </summary>
        private void OnApplicationExit(object sender, TcExitArgs args)
        {
            args.CancelStatus.Cancel();
        }

        private void CloseAllWindows()
        {
            // Sessions close before the native windows.
            mCADCamSessionManager.CloseAllSessions();
            mWindowManager.CloseAllNativeWindows();
        }

        /// <summary>
        /// Blocks until the task bulletin reports the whole application idle, returning at once if
        /// it already is. The handler removes itself after the first idle event.
        /// </summary>
        private void WaitForApplicationIdle()
        {
            Task task;
            if (mTaskBulletin.IsApplicationIdle())
            {
                task = TcTaskExtensions.GetPreCompletedTask();
            }
            else
            {
                var tcs = new TaskCompletionSource<object>();
                EventHandler handler = null;
                handler = (s, e) =>
                {
                    tcs.SetResult(null);
                    mTaskBulletin.OnWholeApplicationIdle -= handler;
                };

                mTaskBulletin.OnWholeApplicationIdle += handler;
                task = tcs.Task;
            }

            task.Wait();
        }
    }
}
