namespace Drarotro.Core.CloudServices.ServiceModel
{
    /// <summary>
    /// Represents an on-premise connection.
    /// </summary>
    public class OnPremiseConnection
    {
        /// <summary>
        /// Class Constructor
        /// </summary>
        public OnPremiseConnection()
        {
        }
    }    
}
