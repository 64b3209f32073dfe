/*
 * Carries one SQL Server's host facts, its server-wide configuration values and its databases as
 * plain settable properties; nothing here reads or checks them. Only the constructor runs code,
 * and it sets up the database list.
 */
using System.Collections.Generic;

namespace Drarotro.SqlRepair.Engine
{
    public class SqlInfo
    {
        public SqlInfo()
        {
            // Starting with an empty list lets callers add databases without a null check, though
            // the public setter can still replace the list, even with null.
            Databases = new List<SqlDatabaseInfo>();
        }

        public string ServerName { get; set; }
        public bool IsRemoteSql { get; set; }

        public string InstanceName { get; set; }
        public bool IsClustered { get; set; }
        public string[] ProductVersion { get; set; }

        public int LogicalCpuCount { get; set; }
        public int HyperthreadRatio { get; set; }
        public int PhysicalCpuCount { get; set; }
        public int TotalMemory { get; set; }
        public bool Is32BitSystem { get; set; }
        public bool Is32BitSqlServer { get; set; }

        public int AffinityIOMask { get; set; }
        public int AffinityMask { get; set; }
        public int Affinity64IOMask { get; set; }
        public int Affinity64Mask { get; set; }
        public bool AweEnabled { get; set; }
        public int CostThresholdParallelism { get; set; }
        public int IndexFillFactor { get; set; }
        public bool LightweightPooling { get; set; }
        public int MaxDOP { get; set; }
        public int MaxServerMemory { get; set; }
        public bool OptimizeAdhocWorkloads { get; set; }
        public bool PriorityBoost { get; set; }

        public List<SqlDatabaseInfo> Databases { get; set; }
    }
}
