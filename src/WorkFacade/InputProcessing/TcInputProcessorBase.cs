/*
 * Opens or reuses an order data session, then runs the work tasks a subclass builds for it as one
 * group. OpenSession must be called before ProcessInput. It stores the order id, document and file
 * reader that ProcessInput hands to CreateTasks, and it sets OrderDataSession, whose task factory
 * executes the tasks. ProcessInput groups the task tokens under one composite token and decides
 * from GetNoSaveTasks whether the run counts as saved. It then executes the tasks and afterwards
 * calls PostTaskExecutionCallback, which by default clears the undo stack. mOrderProcessor is set
 * only when this instance creates a new session, and it is cleaned up if task creation fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Valdano.DradaRio.AppFW.BaseFramework;
using Valdano.DradaRio.AppFW.BaseFramework.ApplicationSettings;
using Valdano.DradaRio.AppFW.BaseFramework.UndoRedo;
using Valdano.DradaRio.AppFW.DocumentManagement;
using Valdano.DradaRio.AppFW.MVVM.ViewModel;
using Valdano.DradaRio.AppFW.ViewManagement;
using Valdano.DradaRio.ApplicationDataSessionInfra;
using Valdano.DradaRio.Common.Infrastructure.Threading.Tasks;
using Valdano.DradaRio.Common.TtngReadWriteInterface;
using Valdano.DradaRio.CoreComponents.Interface.PersistenceInterface;
using Valdano.DradaRio.CoreComponents.Interface.TaskFramework;
using Valdano.DradaRio.CoreComponents.TaskFramework;
using Valdano.DradaRio.Interface.AppFW.AppFWInterface;
using Valdano.DradaRio.SystemFW;
using Valdano.DradaRio.ValdanoTechnologyInfra.ProcessDataModel;
using Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.WorkFacade.SaveCloseHandlers;

namespace Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.WorkFacade.InputProcessing
{
    /// <summary>
    /// Base class for a task group
    /// </summary>
    public abstract class TcInputProcessorBase
    {
        #region Fields

        /// <summary>
        /// Set by OpenSession; it is the key for the data session lookup and the order id passed to
        /// CreateTasks.
        /// </summary>
        private Guid mOrderId;
        private TiTtngDocument mTtngDocument;
        private TcTTNGFileReader mTtngFileReader;
        /// <summary>
        /// Stays null when OpenSession reuses an existing session, so the cleanup in ProcessInput
        /// uses a null-conditional call.
        /// </summary>
        private TcOrderProcessor mOrderProcessor;
        #endregion

        #region Protected methods

        /// <summary>
        /// Create the tasks to be executed
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="ttngDocument"></param>
        /// <param name="ttngFileReader"></param>
        /// <returns></returns>
        protected abstract ICollection<TsWorkTask> CreateTasks(Guid orderId, TiTtngDocument ttngDocument, TcTTNGFileReader ttngFileReader);

        /// <summary>
        /// Gets the task type id of tasks that should be executed but not saved.
        /// </summary>
        /// <returns></returns>
        protected abstract IEnumerable<string> GetNoSaveTasks();

        #region ctor
        protected TcInputProcessorBase(TiApplicationSettingsManager applicationSettingsManager,
            TiDocumentManager documentManager,  TiWindowManager windowManager,
            TiDataSessionManager dataSessionManager, TiContextManager contextManager,
            TiTaskBulletin taskBulletin)
        {
            ApplicationSettingsManager = applicationSettingsManager;
            DocumentManager = documentManager;
            WindowManager = windowManager;
            DataSessionManager = dataSessionManager;
            ContextManager = contextManager;
            TaskBulletin = taskBulletin;
        }
        #endregion

        #region Properties and Attributes
        /// <summary>
        /// Gets the application settings manager.
        /// </summary>
        protected TiApplicationSettingsManager ApplicationSettingsManager
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the documnet manager.
        /// </summary>
        protected TiDocumentManager DocumentManager
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the window manager.
        /// </summary>
        protected TiWindowManager WindowManager
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the data session manager.
        /// </summary>
        protected TiDataSessionManager DataSessionManager
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the context manager.
        /// </summary>
        protected TiContextManager ContextManager
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the task bulletin
        /// </summary>
        protected TiTaskBulletin TaskBulletin
        {
            get;
            private set;
        }
        /// <summary>
        /// Gets the order data session.
        /// </summary>
        /// <returns></returns>
        public TcOrderDataSession OrderDataSession
        {
            get;
            private set;
        }

        #endregion
        #endregion

        /// <summary>
        /// Call this before ProcessInput, because it fills the fields and the OrderDataSession
        /// property that ProcessInput reads.
        /// </summary>
        public TcOrderDataSession OpenSession(Guid sessionId, TiTtngDocument ttngDocument, TcTTNGFileReader ttngFileReader, TiLoadHandler loadHandler, TiSaveHandler saveHandler, IEnumerable<TiClosePartCallback> closePartCallbacks, long fabDocumentId, string fabDocumentName)
        {
            mTtngDocument = ttngDocument;
            mTtngFileReader = ttngFileReader;
            this.mOrderId = sessionId;
            // The callbacks are materialised once because the same sequence is used both to create
            // a session and to attach callbacks, and a lazy enumerable could yield different items
            // on a second pass.
            var closePartCallbackLst = closePartCallbacks.ToList();
            // An existing session for this order id is reused; a new one, along with
            // mOrderProcessor, is created only when the lookup returns null.
            OrderDataSession = GetDataSession() ?? CreateDataSession(loadHandler, saveHandler, closePartCallbackLst,
                                                        fabDocumentId, fabDocumentName);
            // Callbacks are attached only when the session's close handler is a
            // TcControlCloseHandler; with any other handler type they are not added here.
            var closeHandler = OrderDataSession.CloseHandler as TcControlCloseHandler;
            if (closeHandler != null)
            {
                closeHandler.AddClosePartCallback(closePartCallbackLst);
            }

            return OrderDataSession;
        }

        #region Interface provided to the Outer World

        /// <summary>
        /// Processes the input.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns></returns>
        public Task ProcessInput(Guid documentIdToBeActivated, CancellationToken cancellationToken)
        {
            // Collects every task's token as a child, so the group shares one cancellation source.
            var compositeTaskToken = new TcCompositeTaskToken();

            ICollection<TsWorkTask> tasks;
            try
            {
                // If CreateTasks throws, the order processor created by this instance is cleaned
                // up, and throw rethrows the original exception with its stack trace.
                tasks = CreateTasks(this.mOrderId, mTtngDocument, mTtngFileReader);
            }
            catch (Exception)
            {
                mOrderProcessor?.Cleanup();
                throw;
            }

            foreach (var task in tasks)
            {
                compositeTaskToken.AddChild(task.TaskToken);
            }

            // When cancellation is already requested, an already completed task is returned. No
            // task runs and PostTaskExecutionCallback is skipped.
            if (compositeTaskToken.CancellationTokenSource.IsCancellationRequested)
            {
                return TcTaskExtensions.GetPreCompletedTask();
            }

            //other tasks then the tasks not being saved
            bool save = !tasks.Select(task => task.TaskId.TaskTypeID).Intersect(GetNoSaveTasks()).Any();

            // save is true only when no task type id appears in GetNoSaveTasks. For example, tasks
            // {A, B} with no-save {B} give false. The result reaches the callback as resetDirty.
            var taskExecutor = new TcWorkTaskExecutor(OrderDataSession.TaskFactory, TaskBulletin);
            // The caller's cancellationToken is passed to the executor, not the composite token.
            // The callback is attached with Then and receives the session's root part URI.
            return taskExecutor.ExecuteTasks(tasks, cancellationToken)
                .Then(() => { PostTaskExecutionCallback(OrderDataSession.GetRootPartUri(), documentIdToBeActivated, save); });
        }
        #endregion

        #region Overridable Methods

        /// <summary>
        /// Performs clean-up activities after the task group has been executed.
        /// </summary>
        /// <param name="orderUri">The URI of the order.</param>
        /// <param name="documentIdToBeActivated"></param>
        /// <param name="resetDirty"></param>
        // ReSharper disable once UnusedParameter.Local
        protected virtual void PostTaskExecutionCallback(Uri orderUri, Guid documentIdToBeActivated, bool resetDirty)
        {
// ReSharper restore UnusedParameter.Local
            var undoStackCleaner = TcComponentRegistry.Instance.GetRegisteredComponent<TiUndoStackCleaner>();
            // The cleaner is taken from the component registry on each call; this default ignores
            // all three parameters.
            undoStackCleaner.CleanUndoStack();
        }

        #endregion
        #region Private Methods
        private TcOrderDataSession GetDataSession()
        {
            // The session is looked up under the TOP technology context. The as cast turns a
            // session of another type into null, which makes OpenSession create a new one.
            return DataSessionManager.GetDataSession(this.mOrderId, TeTechnologyContext.TOP) as TcOrderDataSession;
        }

        private TcOrderDataSession CreateDataSession(TiLoadHandler loadHandler, TiSaveHandler saveHandler, IEnumerable<TiClosePartCallback> closePartCallbacks, long fabDocumentId, string fabDocumentName)
        {
            // The close handler receives the callback list at construction, and the order
            // processor owns it together with the load and save handlers.
            var callback = new TcControlCloseHandler(closePartCallbacks);
            mOrderProcessor = new TcOrderProcessor(loadHandler, saveHandler, callback);
            var orderInfo = new TcOrderInfo(this.mOrderId);
            // Session creation goes through the order processor's UI-thread method, using an order
            // info built from the stored order id.
            return mOrderProcessor.CreateOrderDataSessionOnUIThread(orderInfo, fabDocumentId, fabDocumentName);
        }
        #endregion
    }
}
