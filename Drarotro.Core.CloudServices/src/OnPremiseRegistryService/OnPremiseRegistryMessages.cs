// The part of the on-premise registry proxy that the code uses and the present proxy files name.
// The messages of the other operations are not in the source and stay unwritten (see README).
namespace Drarotro.Core.CloudServices.OnPremiseRegistryService {
    
    
    /// <summary>
    /// Base of the service's data contracts. It has no data members, so only its contract name and
    /// namespace are serialized, and these must match the service's for the serializer to map it.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute(Name="EntityDataContractBase", Namespace="http://schemas.clouddrarotro.com/servicemanagement/2012/09")]
    [System.SerializableAttribute()]
    internal class EntityDataContractBase : System.ComponentModel.INotifyPropertyChanged {
        
        /// <summary>
        /// The field: target puts NonSerialized on the delegate field that the compiler generates,
        /// so binary serialization of a [Serializable] contract does not try to write the
        /// subscribers.
        /// </summary>
        [field: System.NonSerializedAttribute()]
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            // Copying the delegate first means that a handler removed on another thread between
            // the null check and the call cannot leave a null to invoke.
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    [System.Runtime.Serialization.DataContractAttribute(Name="OnPremiseRegistryServiceBusConnectionDataContract", Namespace="http://schemas.clouddrarotro.com/servicemanagement/2012/09")]
    [System.SerializableAttribute()]
    internal class OnPremiseRegistryServiceBusConnectionDataContract : EntityDataContractBase {
    }
    
    /// <summary>
    /// The message is wrapped, so the body members go inside one GetOnPremiseInstanceIdRequest
    /// element in their Order values, while the header fields travel as SOAP headers in their own
    /// namespace.
    /// </summary>
    [System.ServiceModel.MessageContractAttribute(WrapperName="GetOnPremiseInstanceIdRequest", WrapperNamespace="http://schemas.clouddrarotro.com/servicemanagement/2012/09", IsWrapped=true)]
    internal class GetOnPremiseInstanceIdRequest {
        
        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://Drarotro.Core.Schemas/2008/v1/")]
        public System.Nullable<System.Guid> OrganizationId;
        
        /// <summary>
        /// This Guid is not nullable, so the header always carries a value, Guid.Empty when never
        /// set, while OrganizationId can carry null.
        /// </summary>
        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://Drarotro.Core.Schemas/2008/v1/")]
        public System.Guid TenantId;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://schemas.clouddrarotro.com/servicemanagement/2012/09", Order=0)]
        public System.Nullable<System.Guid> CustomerTenantId;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://schemas.clouddrarotro.com/servicemanagement/2012/09", Order=1)]
        public string IntanceCustomerKey;
    }
    
    [System.ServiceModel.MessageContractAttribute(WrapperName="GetOnPremiseInstanceIdResponse", WrapperNamespace="http://schemas.clouddrarotro.com/servicemanagement/2012/09", IsWrapped=true)]
    internal class GetOnPremiseInstanceIdResponse {
        
        /// <summary>
        /// The result is nullable, so callers must check that an id came back before using its
        /// value.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://schemas.clouddrarotro.com/servicemanagement/2012/09", Order=0)]
        public System.Nullable<System.Guid> Result;
    }
    
    /// <summary>
    /// Joins the service contract with IClientChannel so that one channel object both makes the
    /// calls and can be opened, closed and disposed.
    /// </summary>
    internal interface IOnPremiseRegistryServiceChannel : IOnPremiseRegistryService, System.ServiceModel.IClientChannel {
    }
}
