namespace WSTransFirst.TransFirst
{
    using System.CodeDom.Compiler;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.Xml.Serialization;

    /// <summary>
    /// The gateway's single SendTran operation. WsTransFirst posts the SOAP itself, so the
    /// message goes untyped.
    /// </summary>
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [ServiceContract(Namespace = "http://postilion/realtime/merchantframework/xsd/v1/", ConfigurationName = "TransFirst.MerchantWebServicesPortType")]
    public interface MerchantWebServicesPortType
    {
        [OperationContract(Action = "", ReplyAction = "*")]
        Message SendTran(Message request);
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class MerchantWebServicesPortTypeClient : ClientBase<MerchantWebServicesPortType>
    {
        public MerchantWebServicesPortTypeClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }
    }

    [GeneratedCode("svcutil", "4.0.30319.1")]
    [XmlType(Namespace = "http://postilion/realtime/merchantframework/xsd/v1/")]
    public partial class Card
    {
        public string pan;
        public string xprDt;
        public string trk2;
    }

    [GeneratedCode("svcutil", "4.0.30319.1")]
    [XmlType(Namespace = "http://postilion/realtime/merchantframework/xsd/v1/")]
    public partial class SendTranResponse
    {
        public string rspCode;
        public TranData tranData;
        public AuthRsp authRsp;
    }

    [GeneratedCode("svcutil", "4.0.30319.1")]
    [XmlType(Namespace = "http://postilion/realtime/merchantframework/xsd/v1/")]
    public partial class TranData
    {
        public string tranNr;
    }

    [GeneratedCode("svcutil", "4.0.30319.1")]
    [XmlType(Namespace = "http://postilion/realtime/merchantframework/xsd/v1/")]
    public partial class AuthRsp
    {
        public string avsRslt;
        public string secRslt;
    }

    [GeneratedCode("svcutil", "4.0.30319.1")]
    [XmlType(Namespace = "http://postilion/realtime/portal/soa/xsd/Faults/2009/01")]
    public partial class BaseFaultType
    {
        public string name;
        public string message;
        public string errorCode;
    }
}
