using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Valdano.DradaRio.ApplicationDataSessionInfra;
using Valdano.DradaRio.AppFW.BaseFramework;
using Valdano.DradaRio.AppFW.BaseFramework.ApplicationSettings;
using Valdano.DradaRio.AppFW.DocumentManagement;
using Valdano.DradaRio.AppFW.MVVM.ViewModel;
using Valdano.DradaRio.AppFW.PersistenceUtility;
using Valdano.DradaRio.AppFW.ViewManagement;
using Valdano.DradaRio.UndoRedoClientFramework;
using Valdano.DradaRio.CoreComponents.Interface.PersistenceInterface;
using Valdano.DradaRio.CoreComponents.Interface.TaskFramework;
using Valdano.DradaRio.SpaceClaimInfra.GeometryFramework;
using Valdano.DradaRio.SystemFW;
using Valdano.DradaRio.SystemFW.Helper;
using Valdano.DradaRio.SystemFW.SystemServices;
using Valdano.DradaRio.TechnologyUtility;
using Valdano.DradaRio.Common.Infrastructure.Threading.Tasks;
using Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.WorkFacade.Helper;
using Valdano.DradaRio.Common.TtngReadWriteInterface;
using Valdano.DradaRio.FadInterface.Bend;
using Valdano.DradaRio.FadInterface.PartsLabelling;

namespace Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.WorkFacade.InputProcessing
{
	/// <summary>
	/// Processor for processing pending bend input events.
	/// </summary>
	public sealed class TcBendInputProcessor : TcInputProcessorBase
	{
		public TcBendInputProcessor(TiApplicationSettingsManager applicationSettingsManager,
			TiDocumentManager documentManager,
			TiWindowManager windowManager,
			TiDataSessionManager dataSessionManager,
			TiContextManager contextManager,
			TiTaskBulletin taskBulletin)
			: base(applicationSettingsManager, documentManager, windowManager, dataSessionManager,
				contextManager, taskBulletin)
		{
		}

	    /// <summary>
        /// Returns the corresponding ids for all SF tasks
        /// </summary>
		/// <param name="orderId">Id of the active order. It is usually the same as the id of the geometry document.</param>
        /// <param name="ttngDocument">A ttngDocument.</param>
        /// <param name="ttngFileReader">A ttngFileReader.</param>
        /// <returns>Returns a collection of task ids.</returns>
		protected override ICollection<TsWorkTask> CreateTasks(Guid orderId, TiTtngDocument ttngDocument, TcTTNGFileReader ttngFileReader)
		{
			var result = new Collection<TsWorkTask>();
			var taskCreator = new TcBendTaskCreator(ttngDocument);
		    // Existing results are loaded only when the order already carries work results; a
		    // fresh order gets just the standard tasks.
		    if (ttngDocument.WorkResults != null)
		    {
		        // Keyed by alternative id; ToDictionary throws if two alternative results share an
		        // id.
		        var ncFileMap = ttngDocument.WorkResults.AlternativeResults.ToDictionary(
		            ar => ar.Id,
		            ar => ar.GetNcFileResources()
		                .AsEnumerable());
		        var setupReportMap = ttngDocument.WorkResults.AlternativeResults.ToDictionary(
		            ar => ar.Id,
		            ar => ar.GetSetupReports()
		                .AsEnumerable());
                // The loader is initialized and given both maps before the load task is built,
                // because the task only holds a reference to it.
                var orderDataLoader =
		            new TcBendDataLoader(ApplicationSettingsManager, DocumentManager,
		                DataSessionManager, ContextManager, TaskBulletin, new TcDefaultNamingProvider());
		        orderDataLoader.Initialize(orderId, ttngFileReader);
		        orderDataLoader.DocumentLoader.NcFileMap = ncFileMap;
                orderDataLoader.DocumentLoader.SetupFileMap = setupReportMap;
		        // The load task is added before the standard tasks so existing results are in
		        // place when they run.
		        result.Add(taskCreator.GetLoadDataTask(orderDataLoader, orderId));
		    }
            result.AddRange(taskCreator.GetAllTasks());
            return result;
		}

		/// <summary>
		/// Tasks named here are run without triggering a save of the order.
		/// </summary>
		protected override IEnumerable<string> GetNoSaveTasks()
		{
			return new[] { BendTaskNames.ReplaceAlternativeContents };
		}

        //Schedule a UI Async task after all the blocking processing of MockClient is completed. 
        //Its a must as this Async function will be executed only after all the pending UI operations completes.
	    protected override void PostTaskExecutionCallback(Uri orderUri, Guid documentIdToBeActivated,
            bool resetDirty)
	    {
	        // Wait blocks until the UI work has finished, so the base callback never runs before
	        // the links and active window are set.
	        TcTaskExtensions.RunOnUiThread(() =>
	        {
	            if (resetDirty)
	            {
	                var solutionDocument = DocumentManager.GetSolutionDocument(orderUri);
	                // Create Links between Design and Alternative document.Important for supported operations for BEND and DESIGN in same document
	                // Please note that this cannot happen inside IDataLoader as alterntavtive tasks are loaded before Design in MockClient.
	                CreateDocumentLinks(solutionDocument);

	                // Guid.Empty means no document was requested, so the design document is
	                // activated by default.
	                var doc = documentIdToBeActivated == Guid.Empty
	                    ? solutionDocument.GetDesignDocument()
	                    : DocumentManager.GetDocument(documentIdToBeActivated);
	                var undoRedoManager = TcComponentRegistry.Instance
	                    .GetRegisteredComponent<TiUndoRedoClientManager>();
	                // Activating the window must not leave an undo checkpoint; the previous flag
	                // is restored afterwards, not simply set to false.
	                var prevCheckPointHidden = undoRedoManager.SpaceClaimCheckPointHidden;
	                undoRedoManager.SpaceClaimCheckPointHidden = true;
	                WindowManager.SetActiveWindow(doc);
	                undoRedoManager.SpaceClaimCheckPointHidden = prevCheckPointHidden;

	                // Marks the solution modified only when the caller asked to reset the dirty
	                // state.
	                TcPersistenceClientHelper.SetModified(solutionDocument);
	            }
	        }).Wait();

	        base.PostTaskExecutionCallback(orderUri, documentIdToBeActivated, resetDirty);
	    }

	    private void CreateDocumentLinks(TiSolutionDocument solutionDocument)
	    {
	        var designDoc = solutionDocument.GetDesignDocument();
	        var altDocs = solutionDocument.GetAlternativeDocuments().ToList();
	        // Every alternative document is linked to the single design document; with no
	        // alternatives nothing is linked.
	        altDocs.ForEach(altDocument =>
	        {
	            TcDocumentHelper.LinkDocuments(designDoc, altDocument);
	        });
	    }
	}
}
