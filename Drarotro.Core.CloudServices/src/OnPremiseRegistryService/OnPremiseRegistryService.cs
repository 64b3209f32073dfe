namespace Drarotro.Core.CloudServices.OnPremiseRegistryService {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="OnPremiseInstanceDataContract", Namespace="http://schemas.clouddrarotro.com/servicemanagement/2012/09")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    internal class OnPremiseInstanceDataContract : EntityDataContractBase {
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string CustomerKeyField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string DescriptionField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int OnPremiseInstanceKeyField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Nullable<System.Guid> OnPremiseLocationIdField;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        internal string CustomerKey {
            get {
                return this.CustomerKeyField;
            }
            set {
                if ((object.ReferenceEquals(this.CustomerKeyField, value) != true)) {
                    this.CustomerKeyField = value;
                    this.RaisePropertyChanged("CustomerKey");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        internal string Description {
            get {
                return this.DescriptionField;
            }
            set {
                if ((object.ReferenceEquals(this.DescriptionField, value) != true)) {
                    this.DescriptionField = value;
                    this.RaisePropertyChanged("Description");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        internal int OnPremiseInstanceKey {
            get {
                return this.OnPremiseInstanceKeyField;
            }
            set {
                if ((this.OnPremiseInstanceKeyField.Equals(value) != true)) {
                    this.OnPremiseInstanceKeyField = value;
                    this.RaisePropertyChanged("OnPremiseInstanceKey");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        internal System.Nullable<System.Guid> OnPremiseLocationId {
            get {
                return this.OnPremiseLocationIdField;
            }
            set {
                if ((this.OnPremiseLocationIdField.Equals(value) != true)) {
                    this.OnPremiseLocationIdField = value;
                    this.RaisePropertyChanged("OnPremiseLocationId");
                }
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="ConnectorRoutingDataContract", Namespace="http://schemas.clouddrarotro.com/servicemanagement/2012/09")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    internal class ConnectorRoutingDataContract : EntityDataContractBase {
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string ActionField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int ConnectorRoutingKeyField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string EndpointPathField;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        internal string Action {
            get {
                return this.ActionField;
            }
            set {
                if ((object.ReferenceEquals(this.ActionField, value) != true)) {
                    this.ActionField = value;
                    this.RaisePropertyChanged("Action");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        internal int ConnectorRoutingKey {
            get {
                return this.ConnectorRoutingKeyField;
            }
            set {
                if ((this.ConnectorRoutingKeyField.Equals(value) != true)) {
                    this.ConnectorRoutingKeyField = value;
                    this.RaisePropertyChanged("ConnectorRoutingKey");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        internal string EndpointPath {
            get {
                return this.EndpointPathField;
            }
            set {
                if ((object.ReferenceEquals(this.EndpointPathField, value) != true)) {
                    this.EndpointPathField = value;
                    this.RaisePropertyChanged("EndpointPath");
                }
            }
        }
    }

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName="GetServiceBusConnectionRequest", WrapperNamespace="http://schemas.clouddrarotro.com/servicemanagement/2012/09", IsWrapped=true)]
    internal class GetServiceBusConnectionRequest {
        
        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://Drarotro.Core.Schemas/2008/v1/")]
        public System.Nullable<System.Guid> OrganizationId;
        
        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://Drarotro.Core.Schemas/2008/v1/")]
        public System.Guid TenantId;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://schemas.clouddrarotro.com/servicemanagement/2012/09", Order=0)]
        public System.Guid OnPremiseLocationId;
        
        public GetServiceBusConnectionRequest() {
        }
        
        public GetServiceBusConnectionRequest(System.Nullable<System.Guid> OrganizationId, System.Guid TenantId, System.Guid OnPremiseLocationId) {
            this.OrganizationId = OrganizationId;
            this.TenantId = TenantId;
            this.OnPremiseLocationId = OnPremiseLocationId;
        }
    }

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName="GetServiceBusConnectionResponse", WrapperNamespace="http://schemas.clouddrarotro.com/servicemanagement/2012/09", IsWrapped=true)]
    internal class GetServiceBusConnectionResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://schemas.clouddrarotro.com/servicemanagement/2012/09", Order=0)]
        public OnPremiseRegistryServiceBusConnectionDataContract ServiceBusConnectionData;
        
        public GetServiceBusConnectionResponse() {
        }
        
        public GetServiceBusConnectionResponse(OnPremiseRegistryServiceBusConnectionDataContract ServiceBusConnectionData) {
            this.ServiceBusConnectionData = ServiceBusConnectionData;
        }
    }
}
