/*
 * Runs one CAD/CAM request for one fab document. It loads the part file, opens an order-data
 * session through the matching input processors, and, on Calculate, saves and closes. Every step
 * is chained onto mRunningTask, so input processing, the alternatives task, and saving and closing
 * run in the order they were requested. Save and Cancel share mLock and the cancellation token: a
 * save is skipped once cancellation has been requested, and a cancel releases the part only if no
 * save has started. Cleanup releases the part unless Cancel already did, disposes the token source
 * and logs the close.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Valdano.DradaRio.AppFW.DocumentManagement;
using Valdano.DradaRio.AppFW.MVVM.ViewModel;
using Valdano.DradaRio.AppFW.ViewManagement;
using Valdano.DradaRio.ApplicationDataSessionInfra;
using Valdano.DradaRio.CoreComponents.Interface.PersistenceInterface;
using Valdano.DradaRio.CoreComponents.Interface.TaskFramework;
using Valdano.DradaRio.Common.CommonConstants;
using Valdano.DradaRio.Common.Infrastructure.Logging;
using Valdano.DradaRio.Common.Infrastructure.Logging.Extensions;
using Valdano.DradaRio.Common.Infrastructure.Threading.Tasks;
using Valdano.DradaRio.Common.TtngReadWriteImpl;
using Valdano.DradaRio.Common.TtngReadWriteInterface;
using Valdano.DradaRio.Interface.AppFW.AppFWInterface;
using Valdano.DradaRio.SystemFW;
using Valdano.DradaRio.SystemFW.Helper;
using Valdano.DradaRio.TaskFramework;
using Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.WorkFacade.InputProcessing;
using Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.WorkFacade.SaveCloseHandlers;
using Valdano.DradaRio.CoreComponents.TaskFramework;

namespace Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.CADCAMService
{
    public class TcCadCamSession : TiLoggerMixin, IDisposable
    {
        private readonly TcFabPartHandler mFabPartHandler;
        private readonly TiSaveHandler mSaveHandler;
        private readonly IEnumerable<TiClosePartCallback> mClosePartCallback;
        private readonly TiDocumentManager mDocumentManager;
        /// <summary>
        /// mLock guards mSessionSaved, so Save and Cancel agree on whether the part was saved or
        /// released.
        /// </summary>
        private readonly object mLock = new object();
        private readonly TcPartStateNotifier mPartStateNotifier;
        private readonly Guid mSessionId;
        /// <summary>
        /// Holds the tail of the task chain; each public step replaces it with a continuation of
        /// itself.
        /// </summary>
        private Task mRunningTask;
        /// <summary>
        /// Set by the last matching input processor in Open; Save, Close and
        /// ManageAlternativeTaskDisplay all work through it.
        /// </summary>
        private TcOrderDataSession mOrderDataSession;

        private bool mSessionSaved;
        private readonly Func<IEnumerable<TcInputProcessorBase>> mInputProcessors;
        private readonly long mFabDocumentId;


        public TcCadCamSession(
            long fabDocumentId,
            TcFabPartHandler fabPartHandler,
            TiSaveHandler saveHandler,
            IEnumerable<TiClosePartCallback> closePartCallback,
            TiDocumentManager documentManager,
            TcPartStateNotifier partStateNotifier,
            Func<IEnumerable<TcInputProcessorBase>> inputProcessors,
            Guid sessionId,
            CancellationTokenSource cancellationTokenSource)
        {
            mFabDocumentId = fabDocumentId;
            mFabPartHandler = fabPartHandler;
            mSaveHandler = saveHandler;
            mClosePartCallback = closePartCallback;
            mDocumentManager = documentManager;
            mPartStateNotifier = partStateNotifier;
            mInputProcessors = inputProcessors;
            mSessionId = sessionId;
            CancellationTokenSource = cancellationTokenSource;

            // Starting from a completed task lets the first chained step in Open run without
            // waiting for anything earlier.
            mRunningTask = TcTaskExtensions.GetPreCompletedTask().WithTimeout(1);
            SessionCanceled = false;
        }

        public string PartName { get; private set; }

        public CancellationTokenSource CancellationTokenSource { get; private set; }

        public void Open(string logMessage, Guid? windowToActivate, string actionStream)
        {
            var file = mFabPartHandler.LoadTTNGFileFromFab(mFabDocumentId, actionStream);
            // PartName is read from the part handler only after the load call, which is where it
            // is taken from.
            PartName = mFabPartHandler.PartName;

            TcLogger.LogMessage(string.Format("\"{0}\" \"{1}\" {2}", mFabDocumentId,
                PartName, logMessage), TeLoggingLevel.Progress, TeLoggingCategory.Trace);

            // The save handler gets the original file before any input processing starts.
            mSaveHandler.SetOriginalFile(file);

            var ttngDocument = new TcTtngDocumentResourceFactory().OpenTtngFile(file);
            var ttngFileReader = new TcTTNGFileReader(file);

            // With Guid.Empty only the design processor is opened. With a parsed section Guid,
            // bend processors are opened too. With null, as Calculate passes, the check is also
            // true and ProcessInput receives Guid.Empty.
            var openBendSolutions = windowToActivate != Guid.Empty;
            foreach (var inputProcessor in mInputProcessors())
            {
                if (inputProcessor is TcDesignInputProcessor ||
                    (inputProcessor is TcBendInputProcessor && openBendSolutions))
                {
                    // Each matching processor overwrites mOrderDataSession, so the last one in the
                    // sequence decides which session later steps use.
                    mOrderDataSession =
                        inputProcessor.OpenSession(mSessionId, ttngDocument, ttngFileReader,
                            mFabPartHandler, mSaveHandler, mClosePartCallback, mFabDocumentId, PartName);
                    // Each processor's input processing is chained after the previous one; an
                    // exception is routed to HandleOpenExceptions, which reports it and closes the
                    // solution document.
                    mRunningTask = mRunningTask.Then(
                            () => { return inputProcessor.ProcessInput(windowToActivate ?? Guid.Empty, CancellationTokenSource.Token); })
                        .Catch(HandleOpenExceptions);
                }
            }

            // The alternatives task is queued only after every processor's input step has been
            // chained.
            mRunningTask = mRunningTask.Then(
                () => { ManageAlternativeTaskDisplay(openBendSolutions); });
        }

        public void Calculate()
        {
            // The save is chained after the open steps, so it works on fully processed input.
            // Close is attached last.
            mRunningTask =
                mRunningTask.Then(
                        () =>
                        {
                            Save();
                        })
                    .Catch(HandleCalculationExceptions)
                    .Finally(Close);
        }

        private void HandleCalculationExceptions(Exception exception)
        {
            // A cancellation is logged as information only; any other exception also writes
            // UnknownAutoProcessingError for this document through the save handler.
            if (exception is TaskCanceledException)
            {
                this.Log().Info.Print($"Calculation for PartID: {mFabDocumentId} canceled");
                return;
            }

            this.Log().Error.Print($"An error occured during calculation of PartID: {mFabDocumentId}", exception);
            mSaveHandler.WriteError(mFabDocumentId, TcErrorCodes.AutomaticProcessing.UnknownAutoProcessingError);
        }

        private void ManageAlternativeTaskDisplay(bool hasAlternatives)
        {
            var documentManager = TcComponentRegistry.Instance.GetRegisteredComponent<TiDocumentManager>();
            var augraveDocument = documentManager.GetSolutionDocument(mOrderDataSession.GetRootPartUri());
            var designDocument = augraveDocument.GetDesignDocument();

            // Tells the design document's data session whether alternatives are present by queuing
            // a task that carries the boolean as its parameter.
            var datasession = TcComponentRegistry.Instance.GetRegisteredComponent<TiDataSessionManager>()
                .GetDataSession(designDocument.Uri, TeTechnologyContext.INVALIDTECHNOLOGY);
            datasession.TaskFactory.CreateAndQueueTask(
                new TcTaskTypeIdentification("Number_Of_Alternative_Present_Problem"),
                new TcBooleanTaskParam
                {
                    TaskParameter = hasAlternatives
                });
        }

        private void HandleOpenExceptions(Exception exception)
        {
            TcMessageUtility.ReportStatus(exception);
            Close();
        }

        public void Save()
        {
            lock (mLock)
            {
                // Checking the token and setting mSessionSaved under the lock means a Cancel that
                // follows will see the save and leave the part alone.
                if (!CancellationTokenSource.IsCancellationRequested)
                {
                    mSessionSaved = true;

                    var solutionDocument = mDocumentManager.GetSolutionDocument(mOrderDataSession.GetRootPartUri());
                    mOrderDataSession.Save(solutionDocument);
                }
            }
        }

        public void Cancel()
        {
            // The token is cancelled before the lock is taken, so running input processing and a
            // pending Save see the cancellation even while another thread holds mLock.
            CancellationTokenSource.Cancel();
            lock (mLock)
            {
                if (!mSessionSaved)
                {
                    mFabPartHandler.ReleasePart();
                    mPartStateNotifier.NotifyPartClosed(mFabDocumentId);
                    // Set only when the part was released here, so Cleanup does not release it a
                    // second time.
                    SessionCanceled = true;
                }
            }
        }

        public bool SessionCanceled { get; private set; }

        public void Close()
        {
            var solutionDocument = mDocumentManager.GetSolutionDocument(mOrderDataSession.GetRootPartUri());
            // No solution document is closed when the document manager returns none for the root
            // part.
            if (solutionDocument != null)
            {
                mOrderDataSession.CloseSolutionDocument(solutionDocument);
            }
        }

        public void Cleanup()
        {
            // For example, after a successful save Cancel leaves SessionCanceled false and Cleanup
            // releases the part. After a cancel with no save, Cleanup skips the release.
            if (!SessionCanceled)
            {
                mFabPartHandler.ReleasePart();
            }

            Dispose();

            TcLogger.LogMessage(string.Format("\"{0}\" \"{1}\" Document closed", mFabDocumentId, PartName),
                TeLoggingLevel.Progress, TeLoggingCategory.Trace);
        }

        public void Dispose()
        {
            if (CancellationTokenSource != null)
            {
                CancellationTokenSource.Dispose();
                // Clearing the reference makes a second Dispose skip the token source.
                CancellationTokenSource = null;
            }

            GC.SuppressFinalize(this);
        }

        public TiLogManager LogManager { get; }

        /// <summary>
        /// Exposes the current tail of the chain, so callers can wait for or continue after every
        /// step queued so far.
        /// </summary>
        public Task RunningTask => mRunningTask;
    }
}
