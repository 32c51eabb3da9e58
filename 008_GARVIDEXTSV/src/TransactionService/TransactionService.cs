using System.CodeDom.Compiler;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace GARVIDEX.TSV.TransactionService {

    /// <remarks/>
    [GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [DataContractAttribute(Name="PaymentMode", Namespace="http://vms-services.example/")]
    public enum PaymentMode
    {
        /// <remarks/>
        [EnumMember()]
        Cash,                                           // 0

        /// <remarks/>
        [EnumMember()]
        CreditCard,                                     // 1

        /// <remarks/>
        [EnumMember()]
        DebitCard                                       // 2
    }

    
    /// <remarks/>
    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [ServiceContractAttribute(Namespace="http://vms-services.example/", ConfigurationName="TransactionService.TransactionSvcSoap")]
    public interface TransactionSvcSoap {
        
        /// <remarks/>
        [OperationContractAttribute(Action="http://vms-services.example/ReportSalesTransaction", ReplyAction="*")]
        GARVIDEX.TSV.TransactionService.ReportSalesTransactionResponse ReportSalesTransaction(GARVIDEX.TSV.TransactionService.ReportSalesTransactionRequest request);

        /// <remarks/>
        [OperationContractAttribute(Action="http://vms-services.example/ReportSale", ReplyAction="*")]
        GARVIDEX.TSV.TransactionService.ReportSaleResponse ReportSale(GARVIDEX.TSV.TransactionService.ReportSaleRequest request);
        
        /// <remarks/>
        [OperationContractAttribute(Action="http://vms-services.example/ReportCardTransaction", ReplyAction="*")]
        GARVIDEX.TSV.TransactionService.ReportCardTransactionResponse ReportCardTransaction(GARVIDEX.TSV.TransactionService.ReportCardTransactionRequest request);

        /// <remarks/>
        [OperationContractAttribute(Action="http://vms-services.example/ReportSettleTransaction", ReplyAction="*")]
        GARVIDEX.TSV.TransactionService.ReportSettleTransactionResponse ReportSettleTransaction(GARVIDEX.TSV.TransactionService.ReportSettleTransactionRequest request);
        
        /// <remarks/>
        [OperationContractAttribute(Action="http://vms-services.example/NotifyEvent", ReplyAction="*")]
        GARVIDEX.TSV.TransactionService.NotifyEventResponse NotifyEvent(GARVIDEX.TSV.TransactionService.NotifyEventRequest request);
        
        /// <remarks/>
        [OperationContractAttribute(Action="http://vms-services.example/AddStock", ReplyAction="*")]
        GARVIDEX.TSV.TransactionService.AddStockResponse AddStock(GARVIDEX.TSV.TransactionService.AddStockRequest request);

        /// <remarks/>
        [OperationContractAttribute(Action="http://vms-services.example/ReserveTranNumber", ReplyAction="*")]
        GARVIDEX.TSV.TransactionService.ReserveTranNumberResponse ReserveTranNumber(GARVIDEX.TSV.TransactionService.ReserveTranNumberRequest request);
    }
}
