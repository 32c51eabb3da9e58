using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace GARVIDEX.TSV.TransactionService
{
    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [DataContract(Namespace = "http://vms-services.example/")]
    public class AddStockRequestBody
    {
        [DataMember(EmitDefaultValue = false, Order = 0)]
        public string serialNumber;

        [DataMember(Order = 1)]
        public int columnID;

        [DataMember(EmitDefaultValue = false, Order = 2)]
        public string productName;

        [DataMember(Order = 3)]
        public int qty;

        [DataMember(Order = 4)]
        public Nullable<int> userID;

        public AddStockRequestBody()
        {
        }

        public AddStockRequestBody(string serialNumber, int columnID, string productName, int qty, Nullable<int> userID)
        {
            this.serialNumber = serialNumber;
            this.columnID = columnID;
            this.productName = productName;
            this.qty = qty;
            this.userID = userID;
        }
    }

    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [DataContract(Namespace = "http://vms-services.example/")]
    public class AddStockResponseBody
    {
        [DataMember(Order = 0)]
        public bool AddStockResult;

        public AddStockResponseBody()
        {
        }

        public AddStockResponseBody(bool AddStockResult)
        {
            this.AddStockResult = AddStockResult;
        }
    }

    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [DataContract(Namespace = "http://vms-services.example/")]
    public class ReserveTranNumberRequestBody
    {
        [DataMember(EmitDefaultValue = false, Order = 0)]
        public string serialNumber;

        public ReserveTranNumberRequestBody()
        {
        }

        public ReserveTranNumberRequestBody(string serialNumber)
        {
            this.serialNumber = serialNumber;
        }
    }

    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [MessageContract(IsWrapped = false)]
    public class ReserveTranNumberResponse
    {
        [MessageBodyMember(Name = "ReserveTranNumberResponse", Namespace = "http://vms-services.example/", Order = 0)]
        public ReserveTranNumberResponseBody Body;

        public ReserveTranNumberResponse()
        {
        }

        public ReserveTranNumberResponse(ReserveTranNumberResponseBody Body)
        {
            this.Body = Body;
        }
    }

    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public class TransactionSvcSoapClient : ClientBase<TransactionSvcSoap>, TransactionSvcSoap
    {
        public TransactionSvcSoapClient()
        {
        }

        public TransactionSvcSoapClient(string endpointConfigurationName)
            : base(endpointConfigurationName)
        {
        }

        public TransactionSvcSoapClient(string endpointConfigurationName, string remoteAddress)
            : base(endpointConfigurationName, remoteAddress)
        {
        }

        public TransactionSvcSoapClient(string endpointConfigurationName, EndpointAddress remoteAddress)
            : base(endpointConfigurationName, remoteAddress)
        {
        }

        public TransactionSvcSoapClient(System.ServiceModel.Channels.Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        ReportSalesTransactionResponse TransactionSvcSoap.ReportSalesTransaction(ReportSalesTransactionRequest request)
        {
            return base.Channel.ReportSalesTransaction(request);
        }

        public bool ReportSalesTransaction(string serialNumber, MachineSalesTransData salesTransData)
        {
            ReportSalesTransactionRequest inValue = new ReportSalesTransactionRequest();
            inValue.Body = new ReportSalesTransactionRequestBody();
            inValue.Body.serialNumber = serialNumber;
            inValue.Body.salesTransData = salesTransData;
            ReportSalesTransactionResponse retVal = ((TransactionSvcSoap)this).ReportSalesTransaction(inValue);
            return retVal.Body.ReportSalesTransactionResult;
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        ReportSaleResponse TransactionSvcSoap.ReportSale(ReportSaleRequest request)
        {
            return base.Channel.ReportSale(request);
        }

        public bool ReportSale(string serialNumber, int transID, DateTime transTime, int productID, int columnNo, decimal price, PaymentMode tenderType, Nullable<decimal> cashRecv, Nullable<decimal> cashDisp, Nullable<int> cardTransID, int vendMtr, decimal salesMtr, string productName)
        {
            ReportSaleRequest inValue = new ReportSaleRequest();
            inValue.Body = new ReportSaleRequestBody();
            inValue.Body.serialNumber = serialNumber;
            inValue.Body.transID = transID;
            inValue.Body.transTime = transTime;
            inValue.Body.productID = productID;
            inValue.Body.columnNo = columnNo;
            inValue.Body.price = price;
            inValue.Body.tenderType = tenderType;
            inValue.Body.cashRecv = cashRecv;
            inValue.Body.cashDisp = cashDisp;
            inValue.Body.cardTransID = cardTransID;
            inValue.Body.vendMtr = vendMtr;
            inValue.Body.salesMtr = salesMtr;
            inValue.Body.productName = productName;
            ReportSaleResponse retVal = ((TransactionSvcSoap)this).ReportSale(inValue);
            return retVal.Body.ReportSaleResult;
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        ReportCardTransactionResponse TransactionSvcSoap.ReportCardTransaction(ReportCardTransactionRequest request)
        {
            return base.Channel.ReportCardTransaction(request);
        }

        public bool ReportCardTransaction(string serialNumber, int cardTransID, DateTime transTime, PaymentMode tenderType, string cardNumber, decimal authTransAmount, bool isApproved, int authTransactionID)
        {
            ReportCardTransactionRequest inValue = new ReportCardTransactionRequest();
            inValue.Body = new ReportCardTransactionRequestBody();
            inValue.Body.serialNumber = serialNumber;
            inValue.Body.cardTransID = cardTransID;
            inValue.Body.transTime = transTime;
            inValue.Body.tenderType = tenderType;
            inValue.Body.cardNumber = cardNumber;
            inValue.Body.authTransAmount = authTransAmount;
            inValue.Body.isApproved = isApproved;
            inValue.Body.authTransactionID = authTransactionID;
            ReportCardTransactionResponse retVal = ((TransactionSvcSoap)this).ReportCardTransaction(inValue);
            return retVal.Body.ReportCardTransactionResult;
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        ReportSettleTransactionResponse TransactionSvcSoap.ReportSettleTransaction(ReportSettleTransactionRequest request)
        {
            return base.Channel.ReportSettleTransaction(request);
        }

        public bool ReportSettleTransaction(string serialNumber, int cardSettleTransID, bool isApproved, int settleTransactionID, decimal transactionAmount, int cardTransID, DateTime cardSettleTime)
        {
            ReportSettleTransactionRequest inValue = new ReportSettleTransactionRequest();
            inValue.Body = new ReportSettleTransactionRequestBody();
            inValue.Body.serialNumber = serialNumber;
            inValue.Body.cardSettleTransID = cardSettleTransID;
            inValue.Body.isApproved = isApproved;
            inValue.Body.settleTransactionID = settleTransactionID;
            inValue.Body.transactionAmount = transactionAmount;
            inValue.Body.cardTransID = cardTransID;
            inValue.Body.cardSettleTime = cardSettleTime;
            ReportSettleTransactionResponse retVal = ((TransactionSvcSoap)this).ReportSettleTransaction(inValue);
            return retVal.Body.ReportSettleTransactionResult;
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        NotifyEventResponse TransactionSvcSoap.NotifyEvent(NotifyEventRequest request)
        {
            return base.Channel.NotifyEvent(request);
        }

        public bool NotifyEvent(string serialNumber, int eventTypeID, Nullable<int> userID, string exceptionMessage)
        {
            NotifyEventRequest inValue = new NotifyEventRequest();
            inValue.Body = new NotifyEventRequestBody();
            inValue.Body.serialNumber = serialNumber;
            inValue.Body.eventTypeID = eventTypeID;
            inValue.Body.userID = userID;
            inValue.Body.exceptionMessage = exceptionMessage;
            NotifyEventResponse retVal = ((TransactionSvcSoap)this).NotifyEvent(inValue);
            return retVal.Body.NotifyEventResult;
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        AddStockResponse TransactionSvcSoap.AddStock(AddStockRequest request)
        {
            return base.Channel.AddStock(request);
        }

        public bool AddStock(string serialNumber, int columnID, string productName, int qty, Nullable<int> userID)
        {
            AddStockRequest inValue = new AddStockRequest();
            inValue.Body = new AddStockRequestBody();
            inValue.Body.serialNumber = serialNumber;
            inValue.Body.columnID = columnID;
            inValue.Body.productName = productName;
            inValue.Body.qty = qty;
            inValue.Body.userID = userID;
            AddStockResponse retVal = ((TransactionSvcSoap)this).AddStock(inValue);
            return retVal.Body.AddStockResult;
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        ReserveTranNumberResponse TransactionSvcSoap.ReserveTranNumber(ReserveTranNumberRequest request)
        {
            return base.Channel.ReserveTranNumber(request);
        }

        public ulong ReserveTranNumber(string serialNumber)
        {
            ReserveTranNumberRequest inValue = new ReserveTranNumberRequest();
            inValue.Body = new ReserveTranNumberRequestBody();
            inValue.Body.serialNumber = serialNumber;
            ReserveTranNumberResponse retVal = ((TransactionSvcSoap)this).ReserveTranNumber(inValue);
            return retVal.Body.ReserveTranNumberResult;
        }
    }
}
