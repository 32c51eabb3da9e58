using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace GARVIDEX.TSV.couponService
{
    /// <summary>
    /// Client of the coupon web service; its URL is the TSV_com_avtvms_www_CouponSvc setting.
    /// </summary>
    [GeneratedCode("System.Web.Services", "4.0.30319.1")]
    [DesignerCategory("code")]
    [WebServiceBinding(Name = "CouponSvcSoap", Namespace = "http://vms-dev.example/VmsServicesDev/")]
    public partial class CouponSvc : SoapHttpClientProtocol
    {
        public CouponSvc()
        {
            Url = Properties.Settings.Default.TSV_com_avtvms_www_CouponSvc;
        }

        [SoapDocumentMethod("http://vms-dev.example/VmsServicesDev/ValidateCoupon", RequestNamespace = "http://vms-dev.example/VmsServicesDev/", ResponseNamespace = "http://vms-dev.example/VmsServicesDev/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public CouponData ValidateCoupon(string couponCode, string serialNumber)
        {
            return (CouponData)Invoke("ValidateCoupon", new object[] { couponCode, serialNumber })[0];
        }

        [SoapDocumentMethod("http://vms-dev.example/VmsServicesDev/Reserve", RequestNamespace = "http://vms-dev.example/VmsServicesDev/", ResponseNamespace = "http://vms-dev.example/VmsServicesDev/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public CouponData2 Reserve(string couponCode, string serialNumber, int minutes)
        {
            return (CouponData2)Invoke("Reserve", new object[] { couponCode, serialNumber, minutes })[0];
        }

        [SoapDocumentMethod("http://vms-dev.example/VmsServicesDev/MarkCouponUsed", RequestNamespace = "http://vms-dev.example/VmsServicesDev/", ResponseNamespace = "http://vms-dev.example/VmsServicesDev/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void MarkCouponUsed(int couponID)
        {
            Invoke("MarkCouponUsed", new object[] { couponID });
        }

        [SoapDocumentMethod("http://vms-dev.example/VmsServicesDev/ReleaseCoupon", RequestNamespace = "http://vms-dev.example/VmsServicesDev/", ResponseNamespace = "http://vms-dev.example/VmsServicesDev/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void ReleaseCoupon(int couponID)
        {
            Invoke("ReleaseCoupon", new object[] { couponID });
        }
    }

    [GeneratedCode("System.Xml", "4.0.30319.1")]
    [XmlInclude(typeof(CouponData2))]
    [XmlType(Namespace = "http://vms-dev.example/VmsServicesDev/")]
    public partial class CouponData
    {
        public string CouponCode;
        public int CouponID;
        public decimal Discount;
        public bool IsDiscountInPercentage;
    }

    [GeneratedCode("System.Xml", "4.0.30319.1")]
    [XmlType(Namespace = "http://vms-dev.example/VmsServicesDev/")]
    public partial class CouponData2 : CouponData
    {
        public bool OneTimeUse;
        public DateTime ExpireDate;
    }

    [GeneratedCode("System.Web.Services", "4.0.30319.1")]
    public partial class ReserveCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal ReserveCompletedEventArgs(Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
        }
    }

    [GeneratedCode("System.Web.Services", "4.0.30319.1")]
    public partial class ValidateCouponCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal ValidateCouponCompletedEventArgs(Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
        }
    }
}
