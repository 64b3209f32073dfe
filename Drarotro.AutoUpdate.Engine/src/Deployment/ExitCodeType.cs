/*
 * Internal two-value outcome code, in which Reboot takes the value 0 and Success takes 1.
 */
namespace Drarotro.AutoUpdate.Engine.Deployment
{
    internal enum ExitCodeType
    {
        Reboot = 0,
        Success = 1,
    }
}
