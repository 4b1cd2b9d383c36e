/*
 * Callback contract that takes the fab document id of a closed part.
 */
namespace Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.WorkFacade.SaveCloseHandlers
{
    public interface TiClosePartCallback
    {
        void NotifyPartClosed(long fabDocumentId);
    }
}
