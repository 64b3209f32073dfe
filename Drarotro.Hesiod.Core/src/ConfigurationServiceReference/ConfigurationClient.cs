namespace Drarotro.Hesiod.Core.ConfigurationServiceReference {

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class ConfigurationClient : System.ServiceModel.ClientBase<IConfiguration>, IConfiguration {
        public ConfigurationClient() {
        }

        public ConfigurationClient(string endpointConfigurationName) :
                base(endpointConfigurationName) {
        }

        public ConfigurationClient(string endpointConfigurationName, string remoteAddress) :
                base(endpointConfigurationName, remoteAddress) {
        }

        public ConfigurationClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) :
                base(endpointConfigurationName, remoteAddress) {
        }

        public ConfigurationClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) :
                base(binding, remoteAddress) {
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetDefaultConfigurationResponse IConfiguration.GetDefaultConfiguration(GetDefaultConfigurationRequest request) {
            return base.Channel.GetDefaultConfiguration(request);
        }
        
        public ConfigurationList GetDefaultConfiguration(string strUserID) {
            GetDefaultConfigurationRequest inValue = new GetDefaultConfigurationRequest();
            inValue.strUserID = strUserID;
            GetDefaultConfigurationResponse retVal = ((IConfiguration)(this)).GetDefaultConfiguration(inValue);
            return retVal.GetDefaultConfigurationResult;
        }
    }
}
