using System.CodeDom.Compiler;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace GARVIDEX.TSV.HeartbeatService
{
    /// <summary>
    /// The request message containing the 'Beat' element.
    /// </summary>
    [MessageContractAttribute(IsWrapped = false)]
    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class BeatRequest
    {
        [MessageBodyMemberAttribute(Name = "Beat", Namespace = "http://vms-dev.example/VmsServicesDev/", Order = 0)]
        public BeatRequestBody Body;

        public BeatRequest()
        {
        }

        public BeatRequest(BeatRequestBody Body)
        {
            this.Body = Body;
        }
    }

    /// <summary>
    /// The request body output
    /// </summary>
    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [DataContractAttribute(Namespace = "http://vms-dev.example/VmsServicesDev/")]
    public class BeatRequestBody
    {
        [DataMemberAttribute(EmitDefaultValue = false, Order = 0)]
        public string serialNumber;

        [DataMemberAttribute(EmitDefaultValue = false, Order = 1)]
        public string component;

        [DataMemberAttribute(EmitDefaultValue = false, Order = 2)]
        public string version;

        [DataMemberAttribute(EmitDefaultValue = false, Order = 3)]
        public string buildDate;

        [DataMemberAttribute(EmitDefaultValue = false, Order = 4)]
        public string started;

        public BeatRequestBody()
        {

        }

        public BeatRequestBody(string serialNumber, string component, string version, string buildDate, string started)
        {
            this.serialNumber = serialNumber;
            this.component = component;
            this.version = version;
            this.buildDate = buildDate;
            this.started = started;
        }
    }

    /// <summary>
    /// The response message containing the 'BeatResponse' element.
    /// </summary>
    [MessageContractAttribute(IsWrapped = false)]
    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class BeatResponse
    {
        [MessageBodyMemberAttribute(Name = "BeatResponse", Namespace = "http://vms-dev.example/VmsServicesDev/", Order = 0)]
        public BeatResponseBody Body;

        public BeatResponse()
        {

        }

        public BeatResponse(BeatResponseBody Body)
        {
            this.Body = Body;
        }
    }

    [DataContractAttribute]
    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class BeatResponseBody
    {
        public BeatResponseBody()
        {

        }
    }
}
