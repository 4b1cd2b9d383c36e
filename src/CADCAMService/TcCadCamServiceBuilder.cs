/*
 * Assembles a CAD/CAM service from fluent configuration calls: callers choose a part load strategy
 * and optional settings, then call Produce. Produce builds a new Unity container with a log
 * manager, and a session manager over a session factory. It adds a document request dispatcher and
 * an instance handler, and all of these share one shutdown service, interaction service and error
 * reporter. The shutdown handler depends on the automatic flag and goes to both the instance
 * handler and, if set, the parent process observer. Settings are read only inside Produce, so they
 * must be set before it runs.
 */
using System;
using System.Collections.Generic;
using Unity;
using Valdano.DradaRio.AppFW.BaseFramework;
using Valdano.DradaRio.AppFW.BaseFramework.AppFWInterface;
using Valdano.DradaRio.AppFW.DocumentManagement;
using Valdano.DradaRio.AppFW.UIFramework;
using Valdano.DradaRio.AppFW.ViewManagement;
using Valdano.DradaRio.Common.CadCamConnector.CadCamService;
using Valdano.DradaRio.Common.Infrastructure.Exceptions;
using Valdano.DradaRio.Common.Infrastructure.Logging.Extensions;
using Valdano.DradaRio.Common.Infrastructure.Logging.Extensions.Loggers;
using Valdano.DradaRio.Common.Infrastructure.MemoryInformation;
using Valdano.DradaRio.Common.InfrastructureInterface;
using Valdano.DradaRio.Common.InfrastructureInterface.Exceptions;
using Valdano.DradaRio.Common.ServiceFacadeInterface;
using Valdano.DradaRio.CoreComponents.Interface.TaskFramework;
using Valdano.DradaRio.Frameworkinterfaceproviders.Interface;
using Valdano.DradaRio.SpaceClaimInfra.Utilities.ApplicationWindowHandler;
using Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.WorkFacade;
using Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.WorkFacade.InputProcessing;
using Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.WorkFacade.SaveCloseHandlers;

namespace Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.CADCAMService
{
    public class TcCadCamServiceBuilder
    {
        private readonly TiFrameworkInterfaceprovider mFrameworkInterfaceprovider;
        private readonly TiPartFacade mPartFacade;
        private readonly TiCutJobFacade mCutJobFacade;

        /// <summary>
        /// Set only by the two Using...PartLoadStrategy methods, and Produce throws while it is
        /// null. It is a factory: the session factory calls it once per session.
        /// </summary>
        private Func<TcFabPartHandler> mPartLoadStrategy;
        /// <summary>
        /// Used unless WithInteractiveApplicationForeGroundHandler replaces it. The dispatcher and
        /// the interactive shutdown handler both receive whichever instance is current when Produce
        /// runs.
        /// </summary>
        private TiApplicationForegroundHandler mApplicationForegroundHandler = new TcNullApplicationForegroundHandler();
        /// <summary>
        /// Read only when mEnableMemoryCheck is true, and both are set together by WithMemoryCheck.
        /// </summary>
        private uint mLowMemoryPercentSettings;
        private bool mEnableMemoryCheck = false;
        /// <summary>
        /// Chooses the automatic shutdown handler in CreateShutdownHandler.
        /// </summary>
        private bool mAutomaticInstance;
        private TcParentProcessObserver mParentProcessObserver;
        /// <summary>
        /// Handed to the instance handler, and stays empty unless ForPools is called.
        /// </summary>
        private string mPoolName = string.Empty;
        /// <summary>
        /// Null unless UsingInputProcessors is called, and passed unchanged down to every session.
        /// </summary>
        private Func<IEnumerable<TcInputProcessorBase>> mInputProcessors;

        public TcCadCamServiceBuilder(TiFrameworkInterfaceprovider frameworkInterfaceprovider, TiPartFacade partFacade,
                                      TiCutJobFacade cutJobFacade)
        {
            mFrameworkInterfaceprovider = frameworkInterfaceprovider;
            mPartFacade = partFacade;
            mCutJobFacade = cutJobFacade;
        }

        /// <summary>
        /// Each call builds a fresh container, log manager, services and session manager. Two calls
        /// therefore give two independent services that share only the builder's facades and any
        /// parent process observer.
        /// </summary>
        public TcCadCamService Produce()
        {
            if (mPartLoadStrategy == null)
            {
                throw new ArgumentException("specify a part load strategy before calling produce");
            }

            var unityContainer = new UnityContainer();
            TcValdanoLogManager logManager = new TcValdanoLogManager();
            // Registered before TcCadCamService.Create so the log manager is already in the
            // container the service receives.
            unityContainer.RegisterInstance<TiLogManager>(logManager);

            var cadCamService = TcCadCamService.Create(unityContainer);

            TcBendInteractionService interactionService = new TcBendInteractionService();
            TcApplicationShutdownService shutdownService = new TcApplicationShutdownService();

            TcErrorReporter errorReporter = new TcErrorReporter(interactionService);

            // Created after the service because it takes the service. The same notifier goes to
            // the session manager and the session factory.
            var partStateNotifier = new TcPartStateNotifier(cadCamService, errorReporter);

            TcCadCamSessionManager cadCamSessionManager = CreateCadCamSessionManager(shutdownService, mInputProcessors,
                                                                                     partStateNotifier, errorReporter);

            // Attached as the service's document handler. It gets the session manager, the task
            // bulletin and the foreground handler configured so far.
            TcCadCamDocumentRequestDispatcher cadCamDocumentRequestDispatcher = new TcCadCamDocumentRequestDispatcher(
                mApplicationForegroundHandler, mFrameworkInterfaceprovider.CoreComponentInterfaceProvider.TaskBulletin,
                cadCamSessionManager);
            cadCamService.AttachDocumentHandler(cadCamDocumentRequestDispatcher);


            // Must follow the session manager because both shutdown handler types take it.
            var shutdownHandler = this.CreateShutdownHandler(cadCamSessionManager, interactionService, shutdownService);

            var cadCamInstanceHandler = new TcCadCamInstanceHandler(mPoolName, shutdownHandler);
            cadCamService.AttachInstanceHandler(cadCamInstanceHandler);

            // The observer is optional; without it no shutdown handler is passed to an observer.
            if (mParentProcessObserver != null)
            {
                mParentProcessObserver.SetShutdownHandler(shutdownHandler);
            }

            return cadCamService;
        }

        /// <summary>
        /// Overwrites any earlier strategy. The lambda captures mPartFacade, so each session gets
        /// its own interactive handler.
        /// </summary>
        public TcCadCamServiceBuilder UsingInteractivePartLoadStrategy()
        {
            mPartLoadStrategy = () => new TcInteractiveFabPartHandler(mPartFacade);
            return this;
        }

        /// <summary>
        /// Sessions then read TTNG documents through TcAutomaticFabPartHandler, which loads the
        /// stored resource unless an action stream is supplied.
        /// </summary>
        public TcCadCamServiceBuilder UsingAutomaticPartLoadStrategy()
        {
            mPartLoadStrategy = () => new TcAutomaticFabPartHandler(mPartFacade);
            return this;
        }

        public TcCadCamServiceBuilder ForPools(string poolName)
        {
            mPoolName = poolName;
            return this;
        }

        /// <summary>
        /// Reads the window manager at call time, so the framework provider must already supply it.
        /// </summary>
        public TcCadCamServiceBuilder WithInteractiveApplicationForeGroundHandler()
        {
            TiWindowManager windowManager = mFrameworkInterfaceprovider.AppFrameworkInterfaceProvider.WindowManager;
            mApplicationForegroundHandler = new TcApplicationForegroundHandler(windowManager);
            return this;
        }

        /// <summary>
        /// The percentage is passed unchanged to TcMemoryCheckTask; no range is checked here.
        /// </summary>
        public TcCadCamServiceBuilder WithMemoryCheck(uint lowMemoryPercentSettings)
        {
            mLowMemoryPercentSettings = lowMemoryPercentSettings;
            mEnableMemoryCheck = true;
            return this;
        }

        /// <summary>
        /// Only changes which shutdown handler Produce creates; the part load strategy is chosen
        /// separately.
        /// </summary>
        public TcCadCamServiceBuilder AsAutomaticInstance()
        {
            mAutomaticInstance = true;
            return this;
        }

        public TcCadCamServiceBuilder UsingParentProcessObserver(TcParentProcessObserver parentProcessObserver)
        {
            mParentProcessObserver = parentProcessObserver;
            return this;
        }

        /// <summary>
        /// The function is stored, not called, and reaches each session through the session
        /// factory.
        /// </summary>
        public TcCadCamServiceBuilder UsingInputProcessors(Func<IEnumerable<TcInputProcessorBase>> inputProcessors)
        {
            mInputProcessors = inputProcessors;
            return this;
        }

        /// <summary>
        /// Automatic instances shut down through the session manager and shutdown service alone.
        /// Otherwise the interactive handler also gets the window manager, task bulletin,
        /// application and interaction service so it can ask the user about unsaved work.
        /// </summary>
        private TiShutdownHandler CreateShutdownHandler(TcCadCamSessionManager cadCamSessionManager,
                                                        TiInteractionService interactionService,
                                                        TiApplicationShutdownService applicationShutdownService)
        {
            if (mAutomaticInstance)
            {
                return new TcAutomaticShutdownHandler(cadCamSessionManager, applicationShutdownService);
            }

            TiApplication application = mFrameworkInterfaceprovider.AppFrameworkInterfaceProvider.Application;
            TiTaskBulletin taskBulletin = mFrameworkInterfaceprovider.CoreComponentInterfaceProvider.TaskBulletin;
            TiWindowManager windowManager = mFrameworkInterfaceprovider.AppFrameworkInterfaceProvider.WindowManager;

            return new TcInteractiveShutdownHandler(mApplicationForegroundHandler, taskBulletin, windowManager,
                                                    interactionService, cadCamSessionManager,
                                                    applicationShutdownService, application);
        }

        /// <summary>
        /// Builds the session factory with the close callbacks every session will register, then
        /// the manager that owns the sessions.
        /// </summary>
        private TcCadCamSessionManager CreateCadCamSessionManager(TiApplicationShutdownService applicationShutdownService,
                                                                  Func<IEnumerable<TcInputProcessorBase>> inputProcessors,
                                                                  TcPartStateNotifier partStateNotifier, TiErrorReporter errorReporter)
        {

            TiDocumentManager documentManager =
                mFrameworkInterfaceprovider.AppFrameworkInterfaceProvider.DocumentManager;
            // Callbacks shared by every session; the list stays empty unless the memory check is
            // enabled.
            List<TiClosePartCallback> closePartCallbacks = new List<TiClosePartCallback>();
            if (mEnableMemoryCheck)
            {
                TcMemoryInfo memoryInfo = new TcMemoryInfo();
                // Registered as a close-part callback, so it sits in the same callback sequence as
                // the session manager for each session, and it receives the shutdown service.
                TcMemoryCheckTask memoryCheckTask = new TcMemoryCheckTask(memoryInfo, applicationShutdownService,
                                                                          mLowMemoryPercentSettings);
                closePartCallbacks.Add(memoryCheckTask);
            }

            TcCadCamSessionFactoryBase cadCamSessionFactory = new TcCadCamSessionFactoryBase(
                mPartLoadStrategy, mPartFacade, partStateNotifier, errorReporter, documentManager, inputProcessors,
                closePartCallbacks, mCutJobFacade);

            // The manager and the factory hold the same notifier instance.
            return new TcCadCamSessionManager(cadCamSessionFactory, partStateNotifier);
        }
    }
}
