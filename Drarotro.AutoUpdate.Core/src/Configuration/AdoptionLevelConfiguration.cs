/*
 * Wraps one chosen AdoptionLevel in a serializable object. The parameterless constructor starts it
 * at AdoptionLevel.NotSend, and the other constructor takes the level to use.
 */
using Drarotro.Hesiod.DataModel.Communication.Base;
using System;

namespace Drarotro.AutoUpdate.Core.Configuration
{
    [Serializable]
    public class AdoptionLevelConfiguration
    {
        public AdoptionLevelConfiguration()
        {
            AdoptionLevelSelected = AdoptionLevel.NotSend;
        }

        public AdoptionLevelConfiguration(AdoptionLevel adoptionLevel)
        {
            AdoptionLevelSelected = adoptionLevel;
        }
        #region properties
        public AdoptionLevel AdoptionLevelSelected { get; set; }
        #endregion
    }
}
