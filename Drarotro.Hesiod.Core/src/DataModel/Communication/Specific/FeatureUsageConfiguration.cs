using System;
using System.Data;

namespace Drarotro.Hesiod.DataModel.Communication.Specific
{
    /// <summary>
    /// The feature usage collector settings the Deployment Center answers with (nothing here reads
    /// its tables).
    /// </summary>
    public class FeatureUsageConfiguration : DataSet
    {
        public FeatureUsageConfiguration()
        {
            DataSetName = "FeatureUsageConfiguration";
        }
    }
}
