// Stand-in for the WCF infrastructure's fault contract: the detail of a FaultException sent back to FAB.
using System.Runtime.Serialization;

namespace Valdano.DradaRio.WcfInfrastructureInterface
{
    [DataContract]
    public class TcOperationFault
    {
        [DataMember]
        public string Reason { get; set; }

        [DataMember]
        public string Operation { get; set; }

        [DataMember]
        public string ErrorCode { get; set; }
    }
}
