/*
 * Deploy outcome codes; Failed is 0, so an unset value reads as Failed.
 */
namespace Drarotro.AutoUpdate.Core.Communication.Updates
{
    public enum DeployStatus
    {
        Warning = 2,
        Success = 1,
        Failed = 0
    }
}
