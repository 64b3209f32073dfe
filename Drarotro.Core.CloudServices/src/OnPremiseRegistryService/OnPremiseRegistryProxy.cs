namespace Drarotro.Core.CloudServices.OnPremiseRegistryService {
    using System.Runtime.Serialization;
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="SubscriptionStateEnumerationDataContract", Namespace="http://schemas.datacontract.org/2004/07/Drarotro.ServiceManagement.Contracts")]
    internal enum SubscriptionStateEnumerationDataContract : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        None = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Active = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Pending = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Processing = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Suspended = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Canceled = 5,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Failed = 6,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Consumed = 7,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Awaiting = 8,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Upgraded = 9,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PendingRenewal = 10,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Renewed = 11,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://schemas.clouddrarotro.com/servicemanagement/2012/09", ConfigurationName="OnPremiseRegistryService.IOnPremiseRegistryService")]
    internal interface IOnPremiseRegistryService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://schemas.clouddrarotro.com/servicemanagement/2012/09/IOnPremiseRegistryService" +
            "/GetServiceBusConnection", ReplyAction="http://schemas.clouddrarotro.com/servicemanagement/2012/09/IOnPremiseRegistryService" +
            "/GetServiceBusConnectionResponse")]
        GetServiceBusConnectionResponse GetServiceBusConnection(GetServiceBusConnectionRequest request);
        
#if ONPREMISE_REGISTRY_UNUSED_OPERATIONS // nothing calls these; their messages are not in the source
        [System.ServiceModel.OperationContractAttribute(Action="http://schemas.clouddrarotro.com/servicemanagement/2012/09/IOnPremiseRegistryService" +
            "/AutoRegisterOnPremiseInstance", ReplyAction="http://schemas.clouddrarotro.com/servicemanagement/2012/09/IOnPremiseRegistryService" +
            "/AutoRegisterOnPremiseInstanceResponse")]
        AutoRegisterOnPremiseInstanceResponse AutoRegisterOnPremiseInstance(AutoRegisterOnPremiseInstanceRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://schemas.clouddrarotro.com/servicemanagement/2012/09/IOnPremiseRegistryService" +
            "/ForceRegisterOnPremiseInstance", ReplyAction="http://schemas.clouddrarotro.com/servicemanagement/2012/09/IOnPremiseRegistryService" +
            "/ForceRegisterOnPremiseInstanceResponse")]
        ForceRegisterOnPremiseInstanceResponse ForceRegisterOnPremiseInstance(ForceRegisterOnPremiseInstanceRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://schemas.clouddrarotro.com/servicemanagement/2012/09/IOnPremiseRegistryService" +
            "/RegisterOnPremiseInstance", ReplyAction="http://schemas.clouddrarotro.com/servicemanagement/2012/09/IOnPremiseRegistryService" +
            "/RegisterOnPremiseInstanceResponse")]
        RegisterOnPremiseInstanceResponse RegisterOnPremiseInstance(RegisterOnPremiseInstanceRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://schemas.clouddrarotro.com/servicemanagement/2012/09/IOnPremiseRegistryService" +
            "/UnregisterOnPremiseInstance", ReplyAction="http://schemas.clouddrarotro.com/servicemanagement/2012/09/IOnPremiseRegistryService" +
            "/UnregisterOnPremiseInstanceResponse")]
        UnregisterOnPremiseInstanceResponse UnregisterOnPremiseInstance(UnregisterOnPremiseInstanceRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://schemas.clouddrarotro.com/servicemanagement/2012/09/IOnPremiseRegistryService" +
            "/HasInstanceRegistered", ReplyAction="http://schemas.clouddrarotro.com/servicemanagement/2012/09/IOnPremiseRegistryService" +
            "/HasInstanceRegisteredResponse")]
        HasInstanceRegisteredResponse HasInstanceRegistered(HasInstanceRegisteredRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://schemas.clouddrarotro.com/servicemanagement/2012/09/IOnPremiseRegistryService" +
            "/ClientAvailable", ReplyAction="http://schemas.clouddrarotro.com/servicemanagement/2012/09/IOnPremiseRegistryService" +
            "/ClientAvailableResponse")]
        ClientAvailableResponse ClientAvailable(ClientAvailableRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://schemas.clouddrarotro.com/servicemanagement/2012/09/IOnPremiseRegistryService" +
            "/GetOnPremiseLocationRegistryState", ReplyAction="http://schemas.clouddrarotro.com/servicemanagement/2012/09/IOnPremiseRegistryService" +
            "/GetOnPremiseLocationRegistryStateResponse")]
        GetOnPremiseLocationRegistryStateResponse GetOnPremiseLocationRegistryState(GetOnPremiseLocationRegistryStateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://schemas.clouddrarotro.com/servicemanagement/2012/09/IOnPremiseRegistryService" +
            "/GetOnPremiseLocationRegistryStateV2", ReplyAction="http://schemas.clouddrarotro.com/servicemanagement/2012/09/IOnPremiseRegistryService" +
            "/GetOnPremiseLocationRegistryStateV2Response")]
        GetOnPremiseLocationRegistryStateResponseV2 GetOnPremiseLocationRegistryStateV2(GetOnPremiseLocationRegistryStateRequestV2 request);
        
#endif
        [System.ServiceModel.OperationContractAttribute(Action="http://schemas.clouddrarotro.com/servicemanagement/2012/09/IOnPremiseRegistryService" +
            "/GetOnPremiseInstanceId", ReplyAction="http://schemas.clouddrarotro.com/servicemanagement/2012/09/IOnPremiseRegistryService" +
            "/GetOnPremiseInstanceIdResponse")]
        GetOnPremiseInstanceIdResponse GetOnPremiseInstanceId(GetOnPremiseInstanceIdRequest request);
    }
}
