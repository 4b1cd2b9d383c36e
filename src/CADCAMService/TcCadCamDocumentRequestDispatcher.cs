/*
 * Turns document requests from the CAD/CAM service into sessions held by TcCadCamSessionManager.
 * OpenDocument checks the license first. Both OpenDocument and Calculate refuse work while the
 * task bulletin reports the application busy; otherwise they create a session under a new Guid and
 * open it, and Calculate also queues the calculation. On any failure, the session for that
 * document is removed, the application is moved to the background when no session remains, and the
 * exception goes to an error handler whose registered handlers throw a
 * FaultException<TcOperationFault> carrying a bend error code. Cancel forwards to the document's
 * session if one exists.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Valdano.Licensing.Base.Results;
using Valdano.DradaRio.Common.CadCamConnector.CadCamService;
using Valdano.DradaRio.Common.CommonConstants;
using Valdano.DradaRio.Common.Infrastructure.Exceptions;
using Valdano.DradaRio.Common.Infrastructure.Logging;
using Valdano.DradaRio.Common.Infrastructure.Logging.Extensions;
using Valdano.DradaRio.CoreComponents.Interface.TaskFramework;
using Valdano.DradaRio.SpaceClaimInfra.Utilities.ApplicationWindowHandler;
using Valdano.DradaRio.SystemFW.Helper;
using Valdano.DradaRio.SystemFW.Licensing;
using Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.WorkFacade.Exceptions;
using Valdano.DradaRio.WcfInfrastructureInterface;

namespace Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.CADCAMService
{
    public sealed class TcCadCamDocumentRequestDispatcher : TiDocumentHandler, TiLoggerMixin
    {
        private readonly TcErrorHandler mOpenPartErrorHandler;
        private readonly TiTaskBulletin mTaskBulletin;
        private readonly TiApplicationForegroundHandler mApplicationForegroundHandler;
        private readonly TcCadCamSessionManager mCadCamSessionManager;

        public TcCadCamDocumentRequestDispatcher(
            TiApplicationForegroundHandler applicationForegroundHandler,
            TiTaskBulletin taskBulletin,
            TcCadCamSessionManager cadCamSessionManager)
        {
            mApplicationForegroundHandler = applicationForegroundHandler;
            // The error handler is built once per dispatcher; its registered handlers are instance
            // methods that end by throwing a fault.
            mOpenPartErrorHandler = CreateOpenPartErrorHandler();
            mTaskBulletin = taskBulletin;
            mCadCamSessionManager = cadCamSessionManager;
        }

        public bool CanOpenDocument()
        {
            // Whether a new request can be taken is decided entirely by the session manager.
            return mCadCamSessionManager.CanProcessNewRequest();
        }

        public void OpenDocument(long documentId, string documentType, string sectionId)
        {
            // The license check runs outside the try block, so its fault goes straight to the
            // caller without session cleanup. At that point no session has been created yet.
            CheckLicense();

            try
            {
                // A busy application is rejected with an exception type that the error handler
                // maps to the ongoing-computation error code.
                if (!mTaskBulletin.IsApplicationIdle())
                {
                    throw new TcUnableToHandleRequestDueToComputationException(
                        TcMessageUtility.GetMessage(23310001));
                }

                // The application is brought to the foreground before the session exists; if a
                // later step fails, CleanupSession moves it back to the background when no session
                // remains.
                mApplicationForegroundHandler.BringWorkToForeground();

                var windowToActivate = Guid.Empty;
                // A null or empty sectionId leaves Guid.Empty, which the session reads as "do not
                // open bend solutions". A malformed id makes Guid.Parse throw a FormatException,
                // which falls to the default handler and becomes UnknownBendError.
                if (!String.IsNullOrEmpty(sectionId))
                {
                    windowToActivate = Guid.Parse(sectionId);
                }

                // Every request gets a fresh session id and its own cancellation source, which the
                // session later uses for Cancel.
                var sessionId = Guid.NewGuid();
                var cancellationTokenSource = new CancellationTokenSource();

                var session = mCadCamSessionManager.CreateSession(documentId, sessionId, cancellationTokenSource);
                session.Open("Document open requested", windowToActivate, null);
            }
            catch (Exception exception)
            {
                // Cleanup runs before the exception is handled, so the session is removed even
                // when the exception is rethrown.
                CleanupSession(mCadCamSessionManager, documentId);

                // The original exception is rethrown only when the error handler reports that it
                // did not handle it.
                if (!mOpenPartErrorHandler.TryHandleException(exception))
                {
                    throw;
                }
            }
        }


        public bool RequestDocumentClose(long documentId)
        {
            // Closing on request is refused for every document.
            return false;
        }

        public void DocumentUpdated(long documentId)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Unlike OpenDocument, Calculate does no license check and does not bring the application
        /// to the foreground.
        /// </summary>
        public void Calculate(long documentId, string documentType, string actionStream)
        {
            try
            {
                if (!mTaskBulletin.IsApplicationIdle())
                {
                    throw new TcUnableToHandleRequestDueToComputationException(
                        TcMessageUtility.GetMessage(23310001));
                }

                var sessionId = Guid.NewGuid();
                var cancellationTokenSource = new CancellationTokenSource();
                var session = mCadCamSessionManager.CreateSession(documentId, sessionId, cancellationTokenSource);

                // Passing null as the window makes the session's `windowToActivate != Guid.Empty`
                // check true, because a null Guid? is not equal to Guid.Empty. Bend input
                // processors are therefore opened too, and they receive Guid.Empty as the window.
                session.Open("Calculate requested", null, actionStream);
                // Calculate only chains the save-and-close steps after the open steps that are
                // already queued on the session's running task.
                session.Calculate();
            }
            catch (Exception exception)
            {
                CleanupSession(mCadCamSessionManager, documentId);

                if (!mOpenPartErrorHandler.TryHandleException(exception))
                {
                    throw;
                }
            }
        }

        public void Cancel(long documentId)
        {
            var session = mCadCamSessionManager.TryGetSession(documentId);
            // A document with no session is ignored.
            session?.Cancel();
        }

        private TcErrorHandler CreateOpenPartErrorHandler()
        {
            var errorHandler = new TcErrorHandler();
            // Each exception type is mapped to its own error code. The Exception registration
            // covers everything not matched more specifically.
            errorHandler.RegisterExceptionHandler<TcUnableToHandleRequestDueToComputationException>(
                HandleUnableToHandleRequestException);
            errorHandler.RegisterExceptionHandler<TcServiceFacadeException>(HandleServiceFacadeException);
            errorHandler.RegisterExceptionHandler<Exception>(HandleDefaultException);
            return errorHandler;
        }

        private void HandleServiceFacadeException(TcServiceFacadeException exception)
        {
            TcLogger.LogMessage(exception);
            var error = TcErrorCodes.ControlBendInterface.UnknownBendError;
            // This one error number from the service facade is reported as a part that could not
            // be loaded; every other facade error becomes UnknownBendError.
            if (exception.ErrorNo == "Artikelverwaltung.Msg.E0168")
            {
                error = TcErrorCodes.ControlBendInterface.BendCouldNotLoadPartError;
            }

            RaiseFaultException(exception, error);
        }

        private void HandleDefaultException(Exception exception)
        {
            TcLogger.LogMessage(exception);
            RaiseFaultException(exception, TcErrorCodes.ControlBendInterface.UnknownBendError);
        }

        private void HandleUnableToHandleRequestException(
            TcUnableToHandleRequestDueToComputationException unableToHandleRequestDueToComputationException)
        {
            TcLogger.LogMessage(unableToHandleRequestDueToComputationException);
            RaiseFaultException(unableToHandleRequestDueToComputationException,
                TcErrorCodes.ControlBendInterface.BendUnableToHandleRequestDueToOngoingComputation);
        }

        /// <summary>
        /// The fault carries the exception's Message as its reason and its Source as the operation.
        /// Licensing faults are raised without an error code, so ErrorCode is null for them.
        /// </summary>
        private void RaiseFaultException(Exception exception, string errorCode = null)
        {
            var operationFault = new TcOperationFault
            {
                Reason = exception.Message,
                Operation = exception.Source,
                ErrorCode = errorCode
            };

            throw new FaultException<TcOperationFault>(detail: operationFault, reason: operationFault.Reason);
        }

        private void CheckLicense()
        {
            // Challenge-response check: when the status is true, a response is computed from the
            // same challenge and compared with the response in the check result. A mismatch raises
            // the E0154 fault, and a false status raises the E0153 fault with the error details.
            var challenge = TcLicenseUtil.GenerateChallenge();
            var licensingCheckResult =
                TcLicenseUtil.CheckLicense(challenge, TeFeatureId.TT);

            if (licensingCheckResult.Status)
            {
                var response = TcLicenseUtil.GetLicenseCheckResponse(challenge, TeFeatureId.TT,
                    licensingCheckResult.Status);
                var expectedResponse = licensingCheckResult.Response;
                if (!TcLicenseUtil.IsResponseValid(response, expectedResponse))
                {
                    RaiseLicenseCheckResponseException();
                }
            }
            else
            {
                RaiseNoLicenseException(licensingCheckResult);
            }
        }

        private void RaiseNoLicenseException(TcLicensingCheckResult licensingCheckResult)
        {
            // For example, ErrorCode 5 with ErrorText "x" becomes "'5':'x'". The server messages
            // are joined in the same form with no separator and appended only when there are any.
            var errorText = string.Format("'{0}':'{1}'", licensingCheckResult.ErrorCode,
                licensingCheckResult.ErrorText);
            var errorTextsFromServer = string.Join(string.Empty, licensingCheckResult.ErrorMessages.Select(
                licensingServerCheckResult =>
                    string.Format("'{0}':'{1}'", licensingServerCheckResult.ErrorCode,
                        licensingServerCheckResult.ErrorText)));
            var fullErrorText = String.IsNullOrEmpty(errorTextsFromServer)
                ? errorText
                : errorText + "\\r\\n" + errorTextsFromServer;
            // The status report and the English log entry are both made before the fault is
            // thrown, because throwing ends the method.
            TcMessageUtility.ReportStatus((int)TiMessageId.tidAppPlugin_Msg_E0153, TeMessageType.Error);
            TcMessageUtility.LogMessageInEnglish((int)TiMessageId.tidAppPlugin_Msg_E0153, TeLoggingLevel.Error);
            RaiseFaultException(new TcLicensingException(fullErrorText));
        }

        private void RaiseLicenseCheckResponseException()
        {
            var message =
                TcMessageUtility.GetMessageInEnglish((int)TiMessageId.tidAppPlugin_Msg_E0154);
            TcMessageUtility.ReportStatus((int)TiMessageId.tidAppPlugin_Msg_E0154, TeMessageType.Error);
            TcMessageUtility.LogMessageInEnglish((int)TiMessageId.tidAppPlugin_Msg_E0154, TeLoggingLevel.Error);
            RaiseFaultException(new TcLicensingException(message));
        }

        private void CleanupSession(TcCadCamSessionManager sessionManager, long documentId)
        {
            // The session is removed only if one exists, so a failure that happened before
            // CreateSession does not touch the manager.
            if (sessionManager.TryGetSession(documentId) != null)
            {
                sessionManager.RemoveSession(documentId);
            }

            // The application goes back to the background only when this was the last open
            // session; other documents keep it in the foreground.
            if (!sessionManager.IsAnySessionOpen())
            {
                mApplicationForegroundHandler.MoveTecZoneToBackground();
            }
        }

        public TiLogManager LogManager { get; }
    }
}
