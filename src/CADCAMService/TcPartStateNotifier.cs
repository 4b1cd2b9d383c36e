using System;
using System.Collections.Generic;
using Valdano.DradaRio.Common.CadCamConnector.CadCamService;
using Valdano.DradaRio.Common.Infrastructure.Logging;
using Valdano.DradaRio.Common.Infrastructure.Logging.Extensions;
using Valdano.DradaRio.Common.InfrastructureInterface.Exceptions;
using Valdano.DradaRio.FadInterface;
using Valdano.DradaRio.SystemFW.Helper;
using Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.Properties;

namespace Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.CADCAMService
{
    /// <summary>
    /// Class for notifying homezone FAB about updates on opened parts.
    /// </summary>
    public sealed class TcPartStateNotifier : TiLoggerMixin
    {
        /// <summary>
        /// This is the service proxy that all three notifications are sent through. Its failures
        /// are caught in this class, so callers never see them.
        /// </summary>
        private readonly TcCadCamService mCadCamService;
        private readonly TiErrorReporter mErrorReporter;

        /// <summary>
        /// Initializes a new instance of the <see cref="TcPartStateNotifier"/> class.
        /// </summary>
        /// <param name="cadCamService">The cad cam service proxy.</param>
        /// <param name="errorReporter">The error reporter.</param> 
        public TcPartStateNotifier(TcCadCamService cadCamService, TiErrorReporter errorReporter)
        {
            this.mCadCamService = cadCamService;
            this.mErrorReporter = errorReporter;
        }

        /// <summary>
        /// informs the homezone fab interface, that an open document contained within a specific part of TrueTops has been updated.
        /// </summary>
        /// <param name="fabDocumentId">The fab document identifier.</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "All types of exceptions are handled here")]
        public void NotifyPartUpdated(long fabDocumentId)
        {
            try
            {
                // Any failure is reported to the user and logged, and does not reach the caller,
                // so saving does not depend on the server being reachable.
                this.mCadCamService.DocumentUpdated(fabDocumentId);
            }
            catch (Exception ex)
            {
                this.ReportError("Exception on notifiying Homezone / TAPServer that document was updated", ex);
            }
        }

        private void ReportError(string logMessage, Exception exception)
        {
            // The formatted text is made once and used both in the log and in the second status
            // message.
            var message = this.mErrorReporter.FormatError(exception);
            this.Log().Error.Print(logMessage, exception);
            this.Log().Error.Print(message);
            // Two status messages go out: first the general file-save failure reason, then the
            // formatted exception details.
            TcMessageUtility.ReportStatus(
                WorkFacadeResource.FileSaveExceptionReason,
                TeMessageType.Error);
            TcMessageUtility.ReportStatus(message, TeMessageType.Error);
        }

        /// <summary>
        /// informs the homezone fab interface, that a document contained within a specific part of TrueTops has been closed.
        /// </summary>
        /// <param name="fabDocumentId">The fab document identifier.</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "All types of exceptions are handled here")]
        public void NotifyPartClosed(long fabDocumentId)
        {
            try
            {
                // A failed close notification is only logged at Information level, and the user is
                // not shown anything, unlike the update and navigate cases.
                this.mCadCamService.DocumentClosed(fabDocumentId);
            }
            catch (Exception ex)
            {
                TcLogger.LogMessage("Exception on notifiying Homezone that document was closed", TeLoggingLevel.Information, TeLoggingCategory.General, ex);
            }
        }

        /// <summary>
        /// Informs the homezone fab interface that a document has been opened with certain parts.
        /// </summary>
        /// <param name="fabDocumentId">The FAB document identifier to navigte to.</param>
        /// <param name="newPartIds">The fab subpart ids of the parts to select in the document.</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "All types of exceptions are handled here")]
        public void NotifyNavigateTo(long fabDocumentId, ICollection<string> newPartIds)
        {
            try
            {
                // The document type is always sent as the name of TeDocumentType.None.
                this.mCadCamService.NavigateTo(fabDocumentId, TeDocumentType.None.ToString(), newPartIds);
            }
            catch (Exception ex)
            {
                this.ReportError(
                    string.Format("Exception on notifiying Homezone to navigate to Part No {0}", fabDocumentId), ex);
            }
        }

        public TiLogManager LogManager
        {
            get
            {
                // This always returns null.
                return null;
            }
        }
    }
}
