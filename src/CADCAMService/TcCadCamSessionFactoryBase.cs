/*
 * Creates a CAD/CAM session for a fab document, giving each one a new part handler and a save
 * handler bound to that handler. Every session also gets the shared document manager, notifier and
 * input processors. The close callbacks fixed at construction are joined with one per-session
 * callback, which the session manager passes as itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Valdano.DradaRio.ApplicationDataSessionInfra;
using Valdano.DradaRio.AppFW.DocumentManagement;
using Valdano.DradaRio.Common.InfrastructureInterface.Exceptions;
using Valdano.DradaRio.Common.ServiceFacadeInterface;
using Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.WorkFacade.InputProcessing;
using Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.WorkFacade.SaveCloseHandlers;

namespace Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.CADCAMService
{
    /// <summary>
    /// Holds the dependencies shared by all sessions; CreateSession is the only entry point.
    /// </summary>
    public class TcCadCamSessionFactoryBase
    {
        private readonly TiPartFacade mPartFacade;
        private readonly TiCutJobFacade mCutJobFacade;
        private readonly TiErrorReporter mErrorReporter;
        private readonly IEnumerable<TiClosePartCallback> mClosePartCallbacks;
        private readonly TiDocumentManager mDocumentManager;
        private readonly Func<IEnumerable<TcInputProcessorBase>> mInputProcessors;
        /// <summary>
        /// Invoked once per CreateSession, so part handlers are never shared between sessions.
        /// </summary>
        private readonly Func<TcFabPartHandler> mPartLoaderGenerator;
        private readonly TcPartStateNotifier mPartStateNotifier;


        public TcCadCamSessionFactoryBase(Func<TcFabPartHandler> partLoaderGenerator, TiPartFacade partFacade,
                                          TcPartStateNotifier partStateNotifier, TiErrorReporter errorReporter,
                                          TiDocumentManager documentManager,
                                          Func<IEnumerable<TcInputProcessorBase>> inputProcessors,
                                          IEnumerable<TiClosePartCallback> closePartCallbacks, TiCutJobFacade cutJobFacade)
        {
            mPartLoaderGenerator = partLoaderGenerator;
            mPartFacade = partFacade;
            mPartStateNotifier = partStateNotifier;
            mErrorReporter = errorReporter;
            mDocumentManager = documentManager;
            mInputProcessors = inputProcessors;
            mClosePartCallbacks = closePartCallbacks;
            mCutJobFacade = cutJobFacade;
        }

        public TcCadCamSession CreateSession(long fabDocumentId, TiClosePartCallback closePartCallback, Guid sessionId,
                                             CancellationTokenSource cancellationTokenSource)
        {
            // Concat is deferred, so the shared callbacks are enumerated only when the session
            // reads the sequence. The per-session callback comes after them, for example after a
            // memory check task.
            var callbacksToRegister = mClosePartCallbacks.Concat(new[] { closePartCallback });
            // The session gets the same part handler as its save handler, so it reads the part the
            // save hands back.
            var fabPartHandler = mPartLoaderGenerator();
            // The save handler receives the same facades, notifier and error reporter that the
            // session uses.
            TiSaveHandler saveHandler = new TcSaveToFabHandler(mPartFacade, mPartStateNotifier, mErrorReporter,
                                                               fabPartHandler, mCutJobFacade);
            return Create(fabDocumentId, callbacksToRegister, sessionId, saveHandler, fabPartHandler, cancellationTokenSource);
        }

        /// <summary>
        /// mInputProcessors is passed as a function and is not invoked here.
        /// </summary>
        private TcCadCamSession Create(long fabDocumentId, IEnumerable<TiClosePartCallback> closePartCallbacks,
                                       Guid sessionId, TiSaveHandler saveHandler, TcFabPartHandler fabPartHandler,
                                       CancellationTokenSource cancellationTokenSource)
        {
            return new TcCadCamSession(fabDocumentId, fabPartHandler, saveHandler, closePartCallbacks,
                                       mDocumentManager, mPartStateNotifier, mInputProcessors, sessionId,
                                       cancellationTokenSource);
        }

    }
}
