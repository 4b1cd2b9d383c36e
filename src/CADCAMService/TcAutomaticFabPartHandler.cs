/*
 * Supplies the TTNG document bytes for a part in automatic sessions. It reads the stored project
 * document resource directly. If the part has no such resource, or an action stream is given, it
 * asks the part facade for a synchronized document instead.
 */
using System.Linq;
using Valdano.DradaRio.Common.ServiceFacadeInterface;
using Valdano.DradaRio.FadInterface;

namespace Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.CADCAMService
{
    public class TcAutomaticFabPartHandler : TcFabPartHandler
    {
        public TcAutomaticFabPartHandler(TiPartFacade partFacade)
            : base(partFacade)
        {
        }

        protected override byte[] LoadTTNGFileFromFabCore(TiPart part, string actionStream)
        {
            TiFileResourcePackage<TePartFileResourceTypes> ttngDocumentPackage =
                part.Details.Resources.SingleOrDefault(
                    x => x.ResourceType == TePartFileResourceTypes.TtngProjectDocument);
            // SingleOrDefault throws if the part holds more than one TTNG resource. A null or
            // empty action stream on a part that has the resource takes the direct read below.
            if (ttngDocumentPackage == null || !string.IsNullOrEmpty(actionStream))
            {
                //load as synchronized stream
                return PartFacade.LoadSynchronizedTtngDocument(part.Id, actionStream);
            }

            return this.PartFacade.GetFileResources(ttngDocumentPackage.Id,
                                                    TeFileResourceLoadOption.Body).Single().Stream;
        }
    }
}
