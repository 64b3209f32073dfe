namespace Drarotro.Core.CloudServices.ServiceModel
{
    /// <summary>
    /// Defines the kinds of error that a service invocation may end with.
    /// </summary>
    public enum ErrorTypeEnumeration
    {
        /// <summary>
        /// None is zero, the value set by the result constructor.
        /// </summary>
        None = 0,
        FaultException = 1,
        UnhandledFaultException = 2,
        CommunicationException = 3,
        SecurityException = 4,
        ServiceFault = FaultException,
        ServiceFaultConnectionFaulted = UnhandledFaultException
    }
}
