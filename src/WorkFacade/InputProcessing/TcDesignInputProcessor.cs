/*
 * Handles design order input in two phases. CreateTasks builds the task list: it starts with a
 * draw-or-import task when the ttng document has no as-designed geometry result, or otherwise with
 * a load task that carries an initialized design data loader, and then appends the creator's
 * remaining tasks. After the tasks run, PostTaskExecutionCallback reads the order's design data
 * session to refresh the tracing marker template choices, reconcile the part labelling on the CAD
 * part's modeler geometry, and copy mapping attributes into the document's core properties.
 * Whether labelling or the assembly marker changed decides whether the design document is also
 * marked modified before the base callback runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Valdano.DradaRio.ApplicationDataSessionInfra;
using Valdano.DradaRio.AppFW.BaseFramework;
using Valdano.DradaRio.AppFW.BaseFramework.ApplicationSettings;
using Valdano.DradaRio.AppFW.DocumentManagement;
using Valdano.DradaRio.AppFW.MVVM.ViewModel;
using Valdano.DradaRio.AppFW.PersistenceUtility;
using Valdano.DradaRio.AppFW.ViewManagement;
using Valdano.DradaRio.UndoRedoClientFramework;
using Valdano.DradaRio.CoreComponents.Interface.PersistenceInterface;
using Valdano.DradaRio.CoreComponents.Interface.QualityAttribute;
using Valdano.DradaRio.CoreComponents.Interface.TaskFramework;
using Valdano.DradaRio.FadInterface.Design;
using Valdano.DradaRio.Interface.AppFW.AppFWInterface;
using Valdano.DradaRio.SpaceClaimInfra.GeometryFramework;
using Valdano.DradaRio.SystemFW;
using Valdano.DradaRio.SystemFW.Helper;
using Valdano.DradaRio.SystemFW.SystemServices;
using Valdano.DradaRio.TechnologyUtility;
using Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.WorkFacade.Helper;
using Valdano.DradaRio.Common.TtngReadWriteInterface;
using Valdano.DradaRio.FadInterface.PartsLabelling;
using Valdano.DradaRio.Common.Infrastructure.Logging;
using Valdano.DradaRio.ValdanoTechnologyInfra.ProcessDataModel;
using Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.WorkFacade.Exceptions;

namespace Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.WorkFacade.InputProcessing
{
	/// <summary>
	/// Processor for processing pending design input events.
	/// </summary>
	public sealed class TcDesignInputProcessor : TcInputProcessorBase
	{
		public TcDesignInputProcessor(
			TiApplicationSettingsManager applicationSettingsManager,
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
			var taskCreator = new TcDesignTaskCreator(ttngDocument);
			// The null-conditional makes a missing WorkResults and a missing as-designed result
			// take the same branch, so the user must draw or import a part, named after the work
			// part and the session's document.
			if (ttngDocument.WorkResults?.GeometryAsDesignedResult == null)
		    {
		        result.Add(taskCreator.GetDrawNewPartOrImportTask(ttngDocument.WorkPart.Name, OrderDataSession.DocumentId,
		        OrderDataSession.DocumentName));
		    }
		    else
		    {
		        // The loader is built only when stored geometry exists, and Initialize must run
		        // before it is wrapped in the task; orderId serves both as the loader's order and
		        // as the task token.
		        var orderDataLoader =
		            new TcDesignDataLoader(ApplicationSettingsManager, DocumentManager,
		                DataSessionManager, ContextManager, TaskBulletin, new TcDefaultNamingProvider());
		        orderDataLoader.Initialize(orderId, ttngFileReader);
                result.Add(taskCreator.GetLoadDataTask(orderDataLoader, orderId));
		    }
		    // The remaining creator tasks always come after the draw/import or load task, so that
		    // first task runs ahead of them.
		    result.AddRange(taskCreator.GetAllTasks());
            return result;
		}

		protected override IEnumerable<string> GetNoSaveTasks()
		{
			return new[]
		    {
		        DesignTaskNames.ImportGeometry,
		        DesignTaskNames.SetRawMaterial,
                DesignTaskNames.SetMaterial,
		        DesignTaskNames.SetDesignToolListTask,
				DesignTaskNames.SetDesignUnfolding
            };
		}

		protected override void PostTaskExecutionCallback(Uri orderUri, Guid documentIdToBeActivated,
			bool resetDirty)
		{
			// This stays false when there is no order session or system session, so only
			// resetDirty then decides whether the document is marked modified.
			bool partUpdated = false;

			var solutionDocument = DocumentManager.GetSolutionDocument(orderUri);
			// The as-cast yields null for any other session type, which skips labelling, template
			// refresh and home zone mapping alike.
			var orderdataSession =
				DataSessionManager.GetDataSession(solutionDocument.GetDesignDocument().Uri, TeTechnologyContext.Design) as TcOrderDataSession;
			if (orderdataSession != null)
			{
				var partLabellingData = orderdataSession.GetPartLabellingData();
				// The template choices are refreshed even when the labelling data is null; the
				// current selection then falls back to "No Template".
				UpdateLabellingTemplateAttribute(partLabellingData);

				// The system-context session of the same design document provides the data scope
				// from which the CAD part is read.
				var feature = DataSessionManager.GetDataSession(solutionDocument.GetDesignDocument().Uri, TeTechnologyContext.System);
				TcCADPart cadPart = null;

				if (feature != null)
				{
					cadPart = feature.DataScope.GetPDMObject<TcCADPart>();
					// UpdatePartLabellingData itself returns false for a null or deleted
					// component, so cadPart needs no check before this call.
					partUpdated = UpdatePartLabellingData(cadPart, partLabellingData);
					string skipAssemblyUpdate;

					if (cadPart != null && cadPart.Component != null && !cadPart.Component.IsDeleted)
					{
						// Only the presence of the marker counts; it is removed so that a later
						// callback does not treat the same assembly update as new.
						if (cadPart.Component.GetTextAttribute("AssemblyComponentUpdated", out skipAssemblyUpdate))
						{
							partUpdated = true;
							cadPart.Component.RemoveTextAttribute("AssemblyComponentUpdated");
						}
					}
				}

				// Runs whenever the order session exists, even when no system session or CAD part
				// was found.
				HomeZoneMapping(orderdataSession, solutionDocument.GetDesignDocument());
			}
		    // Marks the design document modified only when resetDirty is requested and neither
		    // labelling nor the assembly marker changed, e.g. resetDirty true and partUpdated
		    // false leads to SetModified, while partUpdated true skips it.
		    if (!partUpdated & resetDirty)
		    {
		        var designDocument = solutionDocument.GetDesignDocument();

		        TcPersistenceClientHelper.SetModified(new List<TiDocument>() { designDocument });
		    }
		    // The base callback runs last in every case, after all labelling and property changes
		    // are done.
		    base.PostTaskExecutionCallback(orderUri, documentIdToBeActivated, resetDirty);
		}

		/// <summary>
		/// Returns true only on three paths: the template changed and alignment is No, the same
		/// template is kept with a visible alignment, or the labelling data was cleared while a
		/// real template was stored.
		/// </summary>
		private bool UpdatePartLabellingData(TcCADPart cadPart, TiPartDesignLabelling partLabellingData)
		{
			bool isUpdated = false;
			if (cadPart != null && cadPart.Component != null && !cadPart.Component.IsDeleted)
			{
				var modelerPart = cadPart.Component.ModelerPart;

				if (modelerPart != null && partLabellingData != null && partLabellingData.Template != null)
				{
					// Item1 is the labelling geometry entity and Item2 the template name stored on
					// the modeler part; both must be set for any branch below to act.
					var manuallyDefinedLabellingData = modelerPart.GetPartLabellingData();

					if (manuallyDefinedLabellingData.Item1 != null &&
						!string.IsNullOrEmpty(manuallyDefinedLabellingData.Item2) &&
						(partLabellingData.Template.Name != manuallyDefinedLabellingData.Item2))
					{

						//reset TracingMarker to automatic default to True. We need to do this as ReApply() checks if TracingMarker exists ,
						//if exists then it wont perform any function, hence assigning No option to TracingMarker.
						manuallyDefinedLabellingData.Item1.RemoveTextAttribute("TracingMarker");

						// If the template changed but alignment is not No, the marker is only
						// removed and isUpdated stays false, leaving the caller free to mark the
						// document modified.
						if (partLabellingData.Alignment == TePartsLabellingAlignment.No)
						{
							//no label selected for assigned customer, Hence assign No to TracingMarker
							var tracingMarker = new TsQualtityAttribute("Teilekennzeichnung",
								partLabellingData.Template.Name, TeQualityAttributeType.No);

							// The new No-type quality attribute is added through TcKernel.Execute
							// under the name "AddAttribute", carrying the new template name.
							TcKernel.Execute("AddAttribute", () =>
								manuallyDefinedLabellingData.Item1.AddAttribute(
									new List<TsQualtityAttribute>() { tracingMarker }));

							TcMessageUtility.ReportStatus((uint)ETtPartLebellingMessages.MsgPartLabellingAssigned, TeMessageType.Information);
							isUpdated = true;
						}
					}
					else if (manuallyDefinedLabellingData.Item1 != null &&
						!string.IsNullOrEmpty(manuallyDefinedLabellingData.Item2) &&
						(partLabellingData.Template.Name == manuallyDefinedLabellingData.Item2) &&
						partLabellingData.Alignment != TePartsLabellingAlignment.No)
					{
						//reset TracingMarker to automatic default to True. We need to do this as ReApply() checks if TracingMarker exists ,
						//if exists then it wont perform any function, hence removing existing TracingMarker value.
						//reset TracingMarker to automatic default to True
						manuallyDefinedLabellingData.Item1.RemoveTextAttribute("TracingMarker");
						// Re-applying the same template also sets the processing type on a note or
						// barcode entity.
						AddProcessingTypeAttribute(manuallyDefinedLabellingData.Item1);
						TcMessageUtility.ReportStatus((uint)ETtPartLebellingMessages.MsgPartLabellingReApplied, TeMessageType.Information);
						isUpdated = true;
					}
				}
				else if (modelerPart != null && partLabellingData == null)
				{
					//check if we had any part label before property changed.
					var manuallyDefinedLabellingData = modelerPart.GetPartLabellingData();

					// A stored name of "No Template" counts as no earlier label, so nothing is
					// reset in that case.
					if (manuallyDefinedLabellingData.Item1 != null &&
						!string.IsNullOrEmpty(manuallyDefinedLabellingData.Item2) &&
						manuallyDefinedLabellingData.Item2 != "No Template")
					{
						//reset TracingMarker to automatic default to True
						manuallyDefinedLabellingData.Item1.RemoveTextAttribute("TracingMarker");
						// The processing type is restored here just as on the re-apply path.
						AddProcessingTypeAttribute(manuallyDefinedLabellingData.Item1);

						TcMessageUtility.ReportStatus((uint)ETtPartLebellingMessages.MsgPartLabellingAssigned, TeMessageType.Information);
						isUpdated = true;
					}
				}
			}
			// False whenever the component is missing or deleted, the modeler part is null, or no
			// branch matched.
			return isUpdated;
		}

		// Note/DataMatrix need ProcessingType=None by default.This being a default value is not set as property change, hence exporting it to glns.Setting these values here.
		private void AddProcessingTypeAttribute(TcModelerEntity geometry)
		{
			// An empty name means the entity is neither a TcNote nor a TcBarcode, so no attribute
			// is written.
			var processingType = string.Empty;
			var note = geometry as TcNote;
			if (note != null)
			{
				processingType = "TextProcessingType";
			}
			else
			{
				var dataMatrix = geometry as TcBarcode;
				if (dataMatrix != null)
				{
					processingType = "DataMatrixProcessingType";
				}
			}

			if (!string.IsNullOrEmpty(processingType))
			{
				// Both attribute names receive the same value "NONE".
				geometry.SetTextAttribute(processingType,"NONE");
			}
		}

		private void UpdateLabellingTemplateAttribute(TiPartDesignLabelling partLabellingData)
		{
			// This default is the same string that UpdatePartLabellingData treats as no template.
			string currentAssignedTemplate = "No Template";

			//DradaRio client Adaptions
			// Update template specification with available label templates
			if(partLabellingData != null && partLabellingData.Template != null && !string.IsNullOrEmpty(partLabellingData.Template.Name))
            {
                currentAssignedTemplate = partLabellingData.Template.Name;
            }
            
            // The template list is read once and given to both specifications, so both dialogs
            // offer the same choices with the same current selection.
            TiQualityAttributeSpecification partTracingMarkerSpecification = TcMetaInfoProvider.GetQualityAttributeSpecification("VALDANO.DradaRio.TracingMarker");
			IEnumerable<string> availableTemplates = TcComponentRegistry.Instance.GetRegisteredComponent<TiPartLabellingDataProvider>().GetPartLabellingTemplateNames();
           
			if(partTracingMarkerSpecification != null)
			{
				// set available label templates
                TiInputDataProvider inputDataProvider = partTracingMarkerSpecification.DialogSpecification.InputDataProvider;
				if (inputDataProvider != null)
				{
                    inputDataProvider.ReSetInputData(availableTemplates);
                    // ReSetInputData runs first so that the selection is applied to the refreshed
                    // list, not the old one.
                    inputDataProvider.ReOrganizeInputData(currentAssignedTemplate, 0);
                }
            }

            TiQualityAttributeSpecification localizedCustomAttributeSpecification = TcMetaInfoProvider.GetLocalizedCustomAttributeSpecification(
                "VALDANO.DradaRio.TracingMarker");
            // Each specification is checked on its own; a missing one does not keep the other from
            // being updated.
            if (localizedCustomAttributeSpecification != null)
            {
                TiInputDataProvider inputDataProvider = localizedCustomAttributeSpecification.DialogSpecification.InputDataProvider;
                if (inputDataProvider != null)
                {
                    inputDataProvider.ReSetInputData(availableTemplates);
                    inputDataProvider.ReOrganizeInputData(currentAssignedTemplate, 0);
                }
            }
        }

        private void HomeZoneMapping(TcOrderDataSession orderDataSession, TiDocument document)
        {
            var mappingAttributes = orderDataSession.GetMappingAttributes();
            // The SpaceClaim core properties of the design document receive the mapped comment,
            // customer name and last editor.
            SpaceClaim.Api.V16.CoreProperties coreProperties = document.RootPart.SCDocObject.GetDocObject().Document
                .CoreProperties;

            var undoRedoManager = TcComponentRegistry.Instance
                    .GetRegisteredComponent<TiUndoRedoClientManager>();

            // While loading order, dont save these into undoRedoStack.
            var prevCheckPointHidden = undoRedoManager.SpaceClaimCheckPointHidden;
            // Checkpoints are hidden so these property writes stay out of the undo stack; the
            // previous flag is restored in finally.
            undoRedoManager.SpaceClaimCheckPointHidden = true;

            try
            {
                // The three property assignments run together inside a single TcKernel.Execute
                // call named "SetAttribute".
                TcKernel.Execute("SetAttribute", () =>
                {
                    coreProperties.Description = mappingAttributes.Comment;
                    coreProperties.Keywords = mappingAttributes.CustomerName;
                    coreProperties.LastModifiedBy = mappingAttributes.PartLastModifiedBy;
                });
                
            }
            catch (InvalidOperationException e1)
            {
                // Only InvalidOperationException is caught and logged; other exceptions propagate
                // after the finally block restores the checkpoint flag.
                TcLogger.LogMessage(e1, TeLoggingLevel.Error);
            }
            finally
            {
                undoRedoManager.SpaceClaimCheckPointHidden = prevCheckPointHidden;
            }
        }
    }
}
