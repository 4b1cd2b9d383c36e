// Stand-in for the CAD/CAM connector's contracts: document handler, instance handler and document type.
using Valdano.DradaRio.Common.BaseConnector.BaseService;

namespace Valdano.DradaRio.Common.CadCamConnector.CadCamService
{
    public interface TiDocumentHandler
    {
        bool CanOpenDocument();

        void OpenDocument(long documentId, string documentType, string sectionId);

        bool RequestDocumentClose(long documentId);

        void DocumentUpdated(long documentId);

        void Calculate(long documentId, string documentType, string actionStream);

        void Cancel(long documentId);
    }

    public interface TiCadCamInstanceHandler : TiInstanceHandler
    {
        void ConfigureMachine(string displayName, string machineName, int machineType, string controlName,
            int controlType);
    }

    public enum TeDocumentType
    {
        None
    }
}
