/*
 * Two enums: installer package kinds numbered from 0, and severity levels ranked from 1 for
 * Optional up to 5 for Mandatory.
 */
namespace Drarotro.AutoUpdate.Engine.Entities
{
    public enum SetupType
    {
        PureMSI = 0,
        InstallscriptMSI = 1,
        Installshield = 2
    }

    public enum SeverityType
    {
        Optional = 1,
        Low = 2,
        Medium = 3,
        High = 4,
        Mandatory = 5
    }
}
