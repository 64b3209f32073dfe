using System;
using System.IO;
using System.Xml.Serialization;

namespace Drarotro.Hesiod.DataModel
{
    /// <summary>
    /// The envelope sent through IAutoUpdate.Request: the operation, the caller's culture, the
    /// contract version and the serialized request.
    /// </summary>
    public class RequestHandler
    {
        public RequestHandler() { }

        public RequestHandler(RequestType requestType, string culture, string request, string contractVersion)
        {
            RequestType = requestType;
            Culture = culture;
            Request = request;
            ContractVersion = contractVersion;
        }

        public RequestType RequestType { get; set; }
        public string Culture { get; set; }
        public string Request { get; set; }
        public string ContractVersion { get; set; }

        public string MakeXmlRequest()
        {
            return RequestBase.ToXml(this);
        }
    }
}
