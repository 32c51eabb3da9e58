namespace GARVIDEX.TSV.HeartbeatService {
 
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://vms-dev.example/VmsServicesDev/", ConfigurationName="GARVIDEX.TSV.HeartbeatService.HeartbeatSoap")]
    public interface HeartbeatSoap {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://vms-dev.example/VmsServicesDev/Beat", ReplyAction="*")]
        GARVIDEX.TSV.HeartbeatService.BeatResponse Beat(GARVIDEX.TSV.HeartbeatService.BeatRequest request);
    }
}
