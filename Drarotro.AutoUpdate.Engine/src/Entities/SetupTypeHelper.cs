/*
 * Maps a digit code string ("1", "2" or "3") to its SetupType and throws for any other value.
 */
using System;
using Drarotro.AutoUpdate.Engine.Properties;

namespace Drarotro.AutoUpdate.Engine.Entities
{
    public sealed class SetupTypeHelper
    {
        public static SetupType GetSetupType(string sSetupType)
        {
            // A null argument fails on ToUpper before any match.
            switch (sSetupType.ToUpper())
            {
                case "3": return SetupType.PureMSI;
                case "2": return SetupType.InstallscriptMSI;
                case "1": return SetupType.Installshield;

            }
            // Unmatched input such as "4" or " 1" ends here, quoted in the message.
            throw new Exception(string.Format(Resources.RES_EXCEPTION_Unknow_SetupType + ": '{0}'", sSetupType));
        }
    }
}
