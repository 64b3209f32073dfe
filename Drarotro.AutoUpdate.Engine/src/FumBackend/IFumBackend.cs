using System.CodeDom.Compiler;
using System.ServiceModel;

namespace Drarotro.AutoUpdate.Engine.FumBackend
{
    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [ServiceContractAttribute(ConfigurationName="FumBackend.IFumBackend")]
    public interface IFumBackend
    {

        [OperationContractAttribute(Action = "http://tempuri.org/IFumBackend/Request", ReplyAction = "http://tempuri.org/IFumBackend/RequestResponse")]
        void Request(byte[] requestContent);
    }
}
