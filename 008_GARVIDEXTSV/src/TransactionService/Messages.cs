using System;
using System.CodeDom.Compiler;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace GARVIDEX.TSV.TransactionService
{
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(IsWrapped = false)]
    public class ReportSalesTransactionRequest
    {
        [MessageBodyMember(Name = "ReportSalesTransaction", Namespace = "http://vms-services.example/", Order = 0)]
        public ReportSalesTransactionRequestBody Body;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DataContract(Namespace = "http://vms-services.example/")]
    public class ReportSalesTransactionRequestBody
    {
        [DataMember(EmitDefaultValue = false, Order = 0)]
        public string serialNumber;

        [DataMember(EmitDefaultValue = false, Order = 1)]
        public MachineSalesTransData salesTransData;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(IsWrapped = false)]
    public class ReportSalesTransactionResponse
    {
        [MessageBodyMember(Name = "ReportSalesTransactionResponse", Namespace = "http://vms-services.example/", Order = 0)]
        public ReportSalesTransactionResponseBody Body;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DataContract(Namespace = "http://vms-services.example/")]
    public class ReportSalesTransactionResponseBody
    {
        [DataMember(Order = 0)]
        public bool ReportSalesTransactionResult;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(IsWrapped = false)]
    public class ReportSaleRequest
    {
        [MessageBodyMember(Name = "ReportSale", Namespace = "http://vms-services.example/", Order = 0)]
        public ReportSaleRequestBody Body;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DataContract(Namespace = "http://vms-services.example/")]
    public class ReportSaleRequestBody
    {
        [DataMember(EmitDefaultValue = false, Order = 0)]
        public string serialNumber;

        [DataMember(Order = 1)]
        public int transID;

        [DataMember(Order = 2)]
        public DateTime transTime;

        [DataMember(Order = 3)]
        public int productID;

        [DataMember(Order = 4)]
        public int columnNo;

        [DataMember(Order = 5)]
        public decimal price;

        [DataMember(Order = 6)]
        public PaymentMode tenderType;

        [DataMember(Order = 7)]
        public Nullable<decimal> cashRecv;

        [DataMember(Order = 8)]
        public Nullable<decimal> cashDisp;

        [DataMember(Order = 9)]
        public Nullable<int> cardTransID;

        [DataMember(Order = 10)]
        public int vendMtr;

        [DataMember(Order = 11)]
        public decimal salesMtr;

        [DataMember(EmitDefaultValue = false, Order = 12)]
        public string productName;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(IsWrapped = false)]
    public class ReportSaleResponse
    {
        [MessageBodyMember(Name = "ReportSaleResponse", Namespace = "http://vms-services.example/", Order = 0)]
        public ReportSaleResponseBody Body;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DataContract(Namespace = "http://vms-services.example/")]
    public class ReportSaleResponseBody
    {
        [DataMember(Order = 0)]
        public bool ReportSaleResult;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(IsWrapped = false)]
    public class ReportCardTransactionRequest
    {
        [MessageBodyMember(Name = "ReportCardTransaction", Namespace = "http://vms-services.example/", Order = 0)]
        public ReportCardTransactionRequestBody Body;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DataContract(Namespace = "http://vms-services.example/")]
    public class ReportCardTransactionRequestBody
    {
        [DataMember(EmitDefaultValue = false, Order = 0)]
        public string serialNumber;

        [DataMember(Order = 1)]
        public int cardTransID;

        [DataMember(Order = 2)]
        public DateTime transTime;

        [DataMember(Order = 3)]
        public PaymentMode tenderType;

        [DataMember(EmitDefaultValue = false, Order = 4)]
        public string cardNumber;

        [DataMember(Order = 5)]
        public decimal authTransAmount;

        [DataMember(Order = 6)]
        public bool isApproved;

        [DataMember(Order = 7)]
        public int authTransactionID;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(IsWrapped = false)]
    public class ReportCardTransactionResponse
    {
        [MessageBodyMember(Name = "ReportCardTransactionResponse", Namespace = "http://vms-services.example/", Order = 0)]
        public ReportCardTransactionResponseBody Body;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DataContract(Namespace = "http://vms-services.example/")]
    public class ReportCardTransactionResponseBody
    {
        [DataMember(Order = 0)]
        public bool ReportCardTransactionResult;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(IsWrapped = false)]
    public class ReportSettleTransactionRequest
    {
        [MessageBodyMember(Name = "ReportSettleTransaction", Namespace = "http://vms-services.example/", Order = 0)]
        public ReportSettleTransactionRequestBody Body;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DataContract(Namespace = "http://vms-services.example/")]
    public class ReportSettleTransactionRequestBody
    {
        [DataMember(EmitDefaultValue = false, Order = 0)]
        public string serialNumber;

        [DataMember(Order = 1)]
        public int cardSettleTransID;

        [DataMember(Order = 2)]
        public bool isApproved;

        [DataMember(Order = 3)]
        public int settleTransactionID;

        [DataMember(Order = 4)]
        public decimal transactionAmount;

        [DataMember(Order = 5)]
        public int cardTransID;

        [DataMember(Order = 6)]
        public DateTime cardSettleTime;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(IsWrapped = false)]
    public class ReportSettleTransactionResponse
    {
        [MessageBodyMember(Name = "ReportSettleTransactionResponse", Namespace = "http://vms-services.example/", Order = 0)]
        public ReportSettleTransactionResponseBody Body;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DataContract(Namespace = "http://vms-services.example/")]
    public class ReportSettleTransactionResponseBody
    {
        [DataMember(Order = 0)]
        public bool ReportSettleTransactionResult;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(IsWrapped = false)]
    public class NotifyEventRequest
    {
        [MessageBodyMember(Name = "NotifyEvent", Namespace = "http://vms-services.example/", Order = 0)]
        public NotifyEventRequestBody Body;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DataContract(Namespace = "http://vms-services.example/")]
    public class NotifyEventRequestBody
    {
        [DataMember(EmitDefaultValue = false, Order = 0)]
        public string serialNumber;

        [DataMember(Order = 1)]
        public int eventTypeID;

        [DataMember(Order = 2)]
        public Nullable<int> userID;

        [DataMember(EmitDefaultValue = false, Order = 3)]
        public string exceptionMessage;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(IsWrapped = false)]
    public class NotifyEventResponse
    {
        [MessageBodyMember(Name = "NotifyEventResponse", Namespace = "http://vms-services.example/", Order = 0)]
        public NotifyEventResponseBody Body;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DataContract(Namespace = "http://vms-services.example/")]
    public class NotifyEventResponseBody
    {
        [DataMember(Order = 0)]
        public bool NotifyEventResult;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(IsWrapped = false)]
    public class AddStockRequest
    {
        [MessageBodyMember(Name = "AddStock", Namespace = "http://vms-services.example/", Order = 0)]
        public AddStockRequestBody Body;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(IsWrapped = false)]
    public class AddStockResponse
    {
        [MessageBodyMember(Name = "AddStockResponse", Namespace = "http://vms-services.example/", Order = 0)]
        public AddStockResponseBody Body;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(IsWrapped = false)]
    public class ReserveTranNumberRequest
    {
        [MessageBodyMember(Name = "ReserveTranNumber", Namespace = "http://vms-services.example/", Order = 0)]
        public ReserveTranNumberRequestBody Body;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DataContract(Namespace = "http://vms-services.example/")]
    public class ReserveTranNumberResponseBody
    {
        [DataMember(Order = 0)]
        public ulong ReserveTranNumberResult;
    }

    [GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    [DataContract(Namespace = "http://vms-services.example/")]
    public class MachineSalesTransData
    {
    }
}
