using System.CodeDom.Compiler;
using System.ServiceModel;

namespace GARVIDEX.TSV.HeartbeatService
{
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class HeartbeatSoapClient : ClientBase<HeartbeatSoap>, HeartbeatSoap
    {
        public HeartbeatSoapClient(string endpointConfigurationName)
            : base(endpointConfigurationName)
        {
        }

        public BeatResponse Beat(BeatRequest request)
        {
            return Channel.Beat(request);
        }
    }
}
