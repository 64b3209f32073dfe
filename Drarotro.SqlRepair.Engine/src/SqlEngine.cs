/*
 * Reads a SQL Server instance's configuration and database settings into one static snapshot,
 * turns each setting that falls outside a fixed target into a proposed change with a T-SQL
 * template, and can then run those changes. Callers must call InitContext, then StartAnalysis,
 * then ExecuteAnalysisScripts, and three private flags enforce that order; a second execution is
 * refused until StartAnalysis rebuilds the list. All SQL goes through one static connection that
 * OpenConnection replaces and ExecuteQuery and ExecuteNonQuery share. When the server's machine
 * name matches the local one, CPU counts come from WMI instead of the server's own view.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Management;

namespace Drarotro.SqlRepair.Engine
{
    /// <summary>
    /// All state is static, so one snapshot and one proposal list exist per process, and concurrent
    /// callers share and overwrite them.
    /// </summary>
    public class SqlEngine
    {
        #region Class Variables
        
        /// <summary>
        /// Shared connection used by every query helper; each public entry point reopens it through
        /// OpenConnection and closes it on its success path.
        /// </summary>
        private static SqlConnection _cn;
        /// <summary>
        /// Snapshot filled by InitContext and read by StartAnalysis; it is replaced with a fresh
        /// instance on every InitContext call, even one that fails.
        /// </summary>
        private static SqlInfo _sqlInfo;
        /// <summary>
        /// True only after InitContext finished without an exception; both StartAnalysis and
        /// ExecuteAnalysisScripts require it.
        /// </summary>
        private static Boolean _initContext;
        /// <summary>
        /// Set by StartAnalysis and cleared by InitContext, so a new context forces a new analysis
        /// before scripts can run.
        /// </summary>
        private static Boolean _startAnalysis = false;
        /// <summary>
        /// Set after a completed ExecuteAnalysisScripts run and cleared by StartAnalysis, which
        /// blocks running the same list twice.
        /// </summary>
        private static Boolean _execAnalysis = false;
        
        /// <summary>
        /// Rebuilt from scratch by each StartAnalysis call; its items stay mutable, so a caller can
        /// change ApplyScript to No between analysis and execution to skip an entry.
        /// </summary>
        public static List<AnalysisOperation> AnalysisOperations { get; private set; }

        #endregion

        #region Private Methods

        /// <summary>
        /// Sums NumberOfCores over every Win32_Processor instance, so a machine with two sockets of
        /// 8 cores gives 16.
        /// </summary>
        private static int CpuCores()
        {

            // Each WMI value is turned to text and parsed, so a missing property throws rather
            // than counting as zero.
            return new ManagementObjectSearcher("Select NumberOfCores from Win32_Processor").Get().Cast<ManagementBaseObject>().Sum(item => Int32.Parse(item["NumberOfCores"].ToString()));
        }

        /// <summary>
        /// Reads NumberOfProcessors from the single Win32_ComputerSystem instance; the Sum just
        /// collapses the one-row result to an int.
        /// </summary>
        private static int PhysicalCpu()
        {

            return new ManagementObjectSearcher("Select NumberOfProcessors from Win32_ComputerSystem").Get().Cast<ManagementBaseObject>().Sum(item => Int32.Parse(item["NumberOfProcessors"].ToString()));
        }

        /// <summary>
        /// Logical processor count from WMI; divided by CpuCores this becomes the local hyperthread
        /// ratio, for example 16 logical over 8 cores gives 2.
        /// </summary>
        private static int LogicalCpu()
        {
            return new ManagementObjectSearcher("Select NumberOfLogicalProcessors from Win32_ComputerSystem").Get().Cast<ManagementBaseObject>().Sum(item => Int32.Parse(item["NumberOfLogicalProcessors"].ToString()));
        }

        /// <summary>
        /// Wraps an identifier in brackets and doubles any closing bracket inside it, so "a]b"
        /// becomes "[a]]b]" and cannot end the identifier early.
        /// </summary>
        private static string QuoteName(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Doubles single quotes only and adds no surrounding quotes; callers place the result
        /// inside their own N'...' literal, so "a'b" becomes a''b.
        /// </summary>
        private static string QuoteLiteral(string value)
        {
            return value.Replace("'", "''");
        }

        #endregion

        #region Repair Sql Context

        /// <summary>
        /// Resets the flags first so a failure part way leaves the engine uninitialized; server
        /// information must be read before database information because the compatibility check
        /// later relies on ProductVersion.
        /// </summary>
        public static void InitContext(string connectionString)
        {
            _sqlInfo = new SqlInfo();
            try
            {
                _initContext = false;
                _startAnalysis = false;
                OpenConnection(connectionString);
                GetSqlServerInformation();
                GetDatabaseInformation();
                // The connection is closed only on the success path; the catch blocks rethrow
                // without closing it.
                _cn.Close();
                _initContext = true;
            }
            catch (SqlException ex)
            {
                _initContext = false;
                // SQL errors and every other failure are wrapped in different messages so the
                // caller can tell a connection problem from a data problem, with the cause kept as
                // InnerException.
                throw new Exception(Resources.RES_ErrorConnectionSQL, ex);
            }
            catch (Exception ex)
            {
                _initContext = false;
                throw new Exception(Resources.RES_ErrorGettingData, ex);
            }
        }

        #endregion

        #region Repair Sql

        /// <summary>
        /// Compares the snapshot against fixed targets and appends one AnalysisOperation per
        /// deviation; no SQL runs here. Each ScriptCommand keeps a {0} placeholder that
        /// ExecuteAnalysisScripts fills with NewValue through String.Format.
        /// </summary>
        public static void StartAnalysis()
        {
            if (_sqlInfo == null || !_initContext)
                throw new Exception(Resources.RES_SqlNotInitialized);

            // OperationId is always the list count before the add, so ids run 0, 1, 2 in insertion
            // order.
            AnalysisOperations = new List<AnalysisOperation>();

            if (_sqlInfo.AffinityIOMask != 0)
            {
                // Any nonzero affinity mask is proposed to be reset to 0; the four affinity checks
                // are independent and can add up to four entries.
                AnalysisOperations.Add(new AnalysisOperation() { OperationId = AnalysisOperations.Count, SourceType = SourceTypeEnum.SqlServerConfiguration, Message = Resources.RES_SQLAffinityError, Tooltip = Resources.RES_SQLAffinityTooltip, CurrentValue = _sqlInfo.AffinityIOMask, NewValue = 0, ScriptCommand = "EXEC sys.sp_configure N'affinity I/O mask', N'{0}'; RECONFIGURE", ApplyScript = ApplyScriptEnum.Yes });
            }

            if (_sqlInfo.AffinityMask != 0)
            {
                AnalysisOperations.Add(new AnalysisOperation() { OperationId = AnalysisOperations.Count, SourceType = SourceTypeEnum.SqlServerConfiguration, Message = Resources.RES_SQLAffinityCPUError, Tooltip = Resources.RES_SQLAffinityCPUTooltip, CurrentValue = _sqlInfo.AffinityMask, NewValue = 0, ScriptCommand = "EXEC sys.sp_configure N'affinity mask', N'{0}'; RECONFIGURE", ApplyScript = ApplyScriptEnum.Yes });
            }

            if (_sqlInfo.Affinity64IOMask != 0)
            {
                AnalysisOperations.Add(new AnalysisOperation() { OperationId = AnalysisOperations.Count, SourceType = SourceTypeEnum.SqlServerConfiguration, Message = Resources.RES_SQLAffinityError, Tooltip = Resources.RES_SQLAffinityTooltip, CurrentValue = _sqlInfo.Affinity64IOMask, NewValue = 0, ScriptCommand = "EXEC sys.sp_configure N'affinity64 I/O mask', N'{0}'; RECONFIGURE", ApplyScript = ApplyScriptEnum.Yes });
            }

            if (_sqlInfo.Affinity64Mask != 0)
            {
                AnalysisOperations.Add(new AnalysisOperation() { OperationId = AnalysisOperations.Count, SourceType = SourceTypeEnum.SqlServerConfiguration, Message = Resources.RES_SQLAffinityCPUError, Tooltip = Resources.RES_SQLAffinityCPUTooltip, CurrentValue = _sqlInfo.Affinity64Mask, NewValue = 0, ScriptCommand = "EXEC sys.sp_configure N'affinity64 mask', N'{0}'; RECONFIGURE", ApplyScript = ApplyScriptEnum.Yes });
            }

            // Proposes turning AWE on only when the snapshot is 32-bit and AWE is off;
            // CurrentValue here is a bool while NewValue is the int 1 that goes into the script.
            if (_sqlInfo.Is32BitSystem && !_sqlInfo.AweEnabled)
            {
                AnalysisOperations.Add(new AnalysisOperation() { OperationId = AnalysisOperations.Count, SourceType = SourceTypeEnum.SqlServerConfiguration, Message = Resources.RES_SQLAWEError, Tooltip = Resources.RES_SQLAWETooltip, CurrentValue = _sqlInfo.AweEnabled, NewValue = 1, ScriptCommand = "EXEC sys.sp_configure N'awe enabled', N'{0}'; RECONFIGURE", ApplyScript = ApplyScriptEnum.Yes });
            }

            // The target depends on logical CPUs: 30 for up to 4, 50 above. For example 8 CPUs
            // with a threshold of 5 fails 5 < 50 and proposes 50, while 4 CPUs with 40 adds
            // nothing.
            if ((_sqlInfo.CostThresholdParallelism < 30 && _sqlInfo.LogicalCpuCount <= 4) || (_sqlInfo.CostThresholdParallelism < 50 && _sqlInfo.LogicalCpuCount > 4))
            {
                int newCost = _sqlInfo.LogicalCpuCount <= 4 ? 30 : 50;
                AnalysisOperations.Add(new AnalysisOperation() { OperationId = AnalysisOperations.Count, SourceType = SourceTypeEnum.SqlServerConfiguration, Message = Resources.RES_SQLThresholdError, Tooltip = Resources.RES_SQLThresholdTooltip, CurrentValue = _sqlInfo.CostThresholdParallelism, NewValue = newCost, ScriptCommand = "EXEC sys.sp_configure N'cost threshold for parallelism', N'{0}'; RECONFIGURE", ApplyScript = ApplyScriptEnum.Ask });
            }

            // Both ends are inclusive, so 60 and 90 are flagged along with 0, while 61 to 89 pass;
            // every flagged value is proposed as 80.
            if (_sqlInfo.IndexFillFactor <= 60 || _sqlInfo.IndexFillFactor >= 90)
            {
                AnalysisOperations.Add(new AnalysisOperation() { OperationId = AnalysisOperations.Count, SourceType = SourceTypeEnum.SqlServerConfiguration, Message = Resources.RES_SQLFillfactorError, Tooltip = Resources.RES_SQLFillfactorTooltip, CurrentValue = _sqlInfo.IndexFillFactor, NewValue = 80, ScriptCommand = "EXEC sys.sp_configure N'fill factor (%)', N'{0}'; RECONFIGURE", ApplyScript = ApplyScriptEnum.Yes });
            }

            if (_sqlInfo.LightweightPooling == true)
            {
                AnalysisOperations.Add(new AnalysisOperation() { OperationId = AnalysisOperations.Count, SourceType = SourceTypeEnum.SqlServerConfiguration, Message = Resources.RES_SQLLightweightError, Tooltip = Resources.RES_SQLLightweightTooltip, CurrentValue = _sqlInfo.LightweightPooling, NewValue = 0, ScriptCommand = "EXEC sys.sp_configure N'lightweight pooling', N'{0}'; RECONFIGURE", ApplyScript = ApplyScriptEnum.Yes });
            }

            int newDop;
            // The target is LogicalCpuCount / HyperthreadRatio; with 16 logical and ratio 2 it is
            // 8, so any MaxDOP other than 8 is flagged.
            if (_sqlInfo.MaxDOP != (_sqlInfo.LogicalCpuCount / _sqlInfo.HyperthreadRatio))
            {
                // For a local server the proposal is the same quotient, 8 in the example; for a
                // remote one it is the full logical count, 16, and it runs without asking.
                newDop = _sqlInfo.IsRemoteSql == true ? _sqlInfo.LogicalCpuCount : (_sqlInfo.LogicalCpuCount / _sqlInfo.HyperthreadRatio);
                AnalysisOperations.Add(new AnalysisOperation() { OperationId = AnalysisOperations.Count, SourceType = SourceTypeEnum.SqlServerConfiguration, Message = Resources.RES_SQLDOPError, Tooltip = Resources.RES_SQLDOPTooltip, CurrentValue = _sqlInfo.MaxDOP, NewValue = newDop, ScriptCommand = "EXEC sys.sp_configure N'max degree of parallelism', N'{0}'; RECONFIGURE", ApplyScript = _sqlInfo.IsRemoteSql == true ? ApplyScriptEnum.Yes : ApplyScriptEnum.Ask });
            }

            // Reserves 2048 MB on 32-bit and 3072 MB otherwise: 16384 MB on 64-bit gives 13312,
            // and 1500 MB on 32-bit gives -548, which is replaced by 1024.
            int sqlMaxMemory = _sqlInfo.TotalMemory;
            sqlMaxMemory -= (_sqlInfo.Is32BitSystem ? 2048 : 3072);
            if (sqlMaxMemory < 0)
            {
                sqlMaxMemory = 1024;
            }

            // Only a cap above the computed limit is flagged; a lower cap is left alone.
            if (_sqlInfo.MaxServerMemory > sqlMaxMemory)
            {
                AnalysisOperations.Add(new AnalysisOperation() { OperationId = AnalysisOperations.Count, SourceType = SourceTypeEnum.SqlServerConfiguration, Message = Resources.RES_SQLMemoryError, Tooltip = Resources.RES_SQLMemoryTooltip, CurrentValue = _sqlInfo.MaxServerMemory, NewValue = sqlMaxMemory, ScriptCommand = "EXEC sys.sp_configure N'max server memory (MB)', N'{0}'; RECONFIGURE", ApplyScript = ApplyScriptEnum.Ask });
            }

            // The first part of the version string is compared as text, so only major version 9 is
            // exempt from this proposal.
            if (_sqlInfo.OptimizeAdhocWorkloads == false && _sqlInfo.ProductVersion[0] != "9")
            {
                AnalysisOperations.Add(new AnalysisOperation() { OperationId = AnalysisOperations.Count, SourceType = SourceTypeEnum.SqlServerConfiguration, Message = Resources.RES_SQLAdHocError, Tooltip = Resources.RES_SQLAdHocTooltip, CurrentValue = _sqlInfo.OptimizeAdhocWorkloads, NewValue = 1, ScriptCommand = "EXEC sys.sp_configure N'optimize for ad hoc workloads', N'{0}'; RECONFIGURE", ApplyScript = ApplyScriptEnum.Yes });
            }

            if (_sqlInfo.PriorityBoost == true)
            {
                AnalysisOperations.Add(new AnalysisOperation() { OperationId = AnalysisOperations.Count, SourceType = SourceTypeEnum.SqlServerConfiguration, Message = Resources.RES_SQLPriorityError, Tooltip = Resources.RES_SQLLightweightTooltip, CurrentValue = _sqlInfo.PriorityBoost, NewValue = 0, ScriptCommand = "EXEC sys.sp_configure N'priority boost', N'{0}'; RECONFIGURE", ApplyScript = ApplyScriptEnum.Yes });
            }

            // Per-database checks; each builds its script with the bracket-quoted name baked in,
            // leaving only the setting itself for the {0} placeholder.
            foreach (var database in _sqlInfo.Databases)
            {
                string quotedName = QuoteName(database.Name);

                // Databases with id 1 or 2 are never proposed for a recovery change, and the
                // comparison ignores case.
                if (database.RecoveryMode.Equals("SIMPLE", StringComparison.InvariantCultureIgnoreCase) == false && database.DatabaseId > 2)
                {
                    AnalysisOperations.Add(new AnalysisOperation() { OperationId = AnalysisOperations.Count, SourceType = SourceTypeEnum.DatabaseConfiguration, Message = Resources.RES_DBRecoveryError, Tooltip = Resources.RES_DBRecoveryTooltip, CurrentValue = database.RecoveryMode, NewValue = "SIMPLE", ScriptCommand = "USE [master]; ALTER DATABASE " + quotedName + " SET RECOVERY {0} WITH NO_WAIT;", ApplyScript = ApplyScriptEnum.Ask, DatabaseName = database.Name });
                }

                // The target level is the major version times ten, so "11.0.2100.60" gives 110;
                // any database at another level, higher or lower, is flagged.
                int ct = int.Parse(_sqlInfo.ProductVersion[0]) * 10;
                if (database.DBCompatibility != ct)
                {
                    AnalysisOperations.Add(new AnalysisOperation() { OperationId = AnalysisOperations.Count, SourceType = SourceTypeEnum.DatabaseConfiguration, Message = Resources.RES_DBCompatibilityError, Tooltip = Resources.RES_DBCompatibilityTooltip, CurrentValue = database.DBCompatibility, NewValue = ct, ScriptCommand = "USE [master]; ALTER DATABASE " + quotedName + " SET COMPATIBILITY_LEVEL = {0} WITH NO_WAIT", ApplyScript = ApplyScriptEnum.Ask, DatabaseName = database.Name });
                }

                if (database.PageVerifyOption.Equals("CHECKSUM", StringComparison.InvariantCultureIgnoreCase) == false)
                {
                    AnalysisOperations.Add(new AnalysisOperation() { OperationId = AnalysisOperations.Count, SourceType = SourceTypeEnum.DatabaseConfiguration, Message = Resources.RES_DBPageVerifyError, Tooltip = Resources.RES_DBPageVerifyTooltip, CurrentValue = database.PageVerifyOption, NewValue = "CHECKSUM", ScriptCommand = "USE [master]; ALTER DATABASE " + quotedName + " SET PAGE_VERIFY {0} WITH NO_WAIT", ApplyScript = ApplyScriptEnum.Ask, DatabaseName = database.Name });
                }

                // These statistics checks store fixed ON and OFF strings because the snapshot
                // keeps only booleans; NewValue is what fills the script.
                if (database.AutoCreateStats == false)
                {
                    AnalysisOperations.Add(new AnalysisOperation() { OperationId = AnalysisOperations.Count, SourceType = SourceTypeEnum.DatabaseConfiguration, Message = Resources.RES_DBCreateStatsError, Tooltip = Resources.RES_DBCreateStatsTooltip, CurrentValue = "OFF", NewValue = "ON", ScriptCommand = "USE [master]; ALTER DATABASE " + quotedName + " SET AUTO_CREATE_STATISTICS {0} WITH NO_WAIT", ApplyScript = ApplyScriptEnum.Yes, DatabaseName = database.Name });
                }

                if (database.AutoUpdateStats == false)
                {
                    AnalysisOperations.Add(new AnalysisOperation() { OperationId = AnalysisOperations.Count, SourceType = SourceTypeEnum.DatabaseConfiguration, Message = Resources.RES_DBUpdateStatsError, Tooltip = Resources.RES_DBUpdateStatsTooltip, CurrentValue = "OFF", NewValue = "ON", ScriptCommand = "USE [master]; ALTER DATABASE " + quotedName + " SET AUTO_UPDATE_STATISTICS {0} WITH NO_WAIT", ApplyScript = ApplyScriptEnum.Yes, DatabaseName = database.Name });
                }

                if (database.AutoUpdateStatsAsync == true)
                {
                    AnalysisOperations.Add(new AnalysisOperation() { OperationId = AnalysisOperations.Count, SourceType = SourceTypeEnum.DatabaseConfiguration, Message = Resources.RES_DBUpdateStatsAsyncError, Tooltip = Resources.RES_DBUpdateStatsAsyncTooltip, CurrentValue = "ON", NewValue = "OFF", ScriptCommand = "USE [master]; ALTER DATABASE " + quotedName + " SET AUTO_UPDATE_STATISTICS_ASYNC {0} WITH NO_WAIT", ApplyScript = ApplyScriptEnum.Yes, DatabaseName = database.Name });
                }

                // Like the recovery check, the AUTO_CLOSE and AUTO_SHRINK checks skip database ids
                // 1 and 2.
                if (database.AutoClose == true && database.DatabaseId > 2)
                {
                    AnalysisOperations.Add(new AnalysisOperation() { OperationId = AnalysisOperations.Count, SourceType = SourceTypeEnum.DatabaseConfiguration, Message = Resources.RES_DBAutoCloseError, Tooltip = Resources.RES_DBAutoCloseTooltip, CurrentValue = "ON", NewValue = "OFF", ScriptCommand = "USE [master]; ALTER DATABASE " + quotedName + " SET AUTO_CLOSE {0} WITH NO_WAIT", ApplyScript = ApplyScriptEnum.Yes, DatabaseName = database.Name });
                }

                if (database.AutoShrink == true && database.DatabaseId > 2)
                {
                    AnalysisOperations.Add(new AnalysisOperation() { OperationId = AnalysisOperations.Count, SourceType = SourceTypeEnum.DatabaseConfiguration, Message = Resources.RES_DBAutoShrinkError, Tooltip = Resources.RES_DBAutoShrinkTooltip, CurrentValue = "ON", NewValue = "OFF", ScriptCommand = "USE [master]; ALTER DATABASE " + quotedName + " SET AUTO_SHRINK {0} WITH NO_WAIT", ApplyScript = ApplyScriptEnum.Yes, DatabaseName = database.Name });
                }

                foreach (var file in database.Files)
                {
                    // A MaxSize of -1 is left alone, and files of type 1 are never flagged; a
                    // MaxSize of 0 is flagged like any other limit.
                    if (file.MaxSize != -1 && file.FileType != 1)
                    {
                        // The file name goes into an N'...' literal, so it is quote-escaped, while
                        // the database name is bracket-quoted.
                        AnalysisOperations.Add(new AnalysisOperation() { OperationId = AnalysisOperations.Count, SourceType = SourceTypeEnum.DatabaseFileConfiguration, Message = Resources.RES_FileMaxSizeError, Tooltip = Resources.RES_FileMaxSizeTooltip, CurrentValue = file.MaxSize, NewValue = "UNLIMITED", ScriptCommand = "USE [master]; ALTER DATABASE " + quotedName + " MODIFY FILE ( NAME = N'" + QuoteLiteral(file.FileName) + "', MAXSIZE = {0})", ApplyScript = ApplyScriptEnum.Yes, DatabaseName = database.Name, FileName = file.FileName });
                    }

                    // The growth target depends on the file's size in MB, its type and the
                    // database's recovery model; see FileGrowthValue.
                    int newFileGrowth = FileGrowthValue(file.FileSize,file.FileType,database.RecoveryMode);
                    // Percentage growth is always flagged whatever its size; growth in MB is
                    // flagged only below the target, for example 64 MB against a target of 200.
                    if (file.PercenteGrowth || file.Growth < newFileGrowth)
                    {
                        // CurrentValue joins the number with its unit, such as "10%" or "64MB";
                        // the script also sets MAXSIZE to UNLIMITED alongside the new growth.
                        AnalysisOperations.Add(new AnalysisOperation() { OperationId = AnalysisOperations.Count, SourceType = SourceTypeEnum.DatabaseFileConfiguration, Message = Resources.RES_FileGrouthError, Tooltip = Resources.RES_FileGrouthTooltip, CurrentValue = file.Growth + (file.PercenteGrowth ? "%" : "MB"), NewValue = newFileGrowth + "MB", ScriptCommand = "USE [master]; ALTER DATABASE " + quotedName + " MODIFY FILE ( NAME = N'" + QuoteLiteral(file.FileName) + "', FILEGROWTH = {0}, MAXSIZE=UNLIMITED)", ApplyScript = ApplyScriptEnum.Yes, DatabaseName = database.Name, FileName = file.FileName });
                    }
                }
            }
            
            // Marks the list as ready and clears the executed flag, which lets
            // ExecuteAnalysisScripts run again for this new list.
            _startAnalysis = true;
            _execAnalysis = false;
        }

        /// <summary>
        /// Returns a growth target in MB: 10 for files under 150 MB or for type 1 files in a SIMPLE
        /// database, otherwise a fifth of the size capped at 500. For example 1000 MB gives 200 and
        /// 4000 MB gives 800, cut to 500.
        /// </summary>
        private static int FileGrowthValue(int fileSize, int fileType, string recoveryMode)
        {
            int val;
            if (fileSize < 150 || (fileType == 1 && recoveryMode.Equals("SIMPLE",StringComparison.InvariantCultureIgnoreCase)))
                val = 10;
            else
            {
                val = fileSize / 5;
                if (val > 500)
                    val = 500;
            }
            return val;
        }

        /// <summary>
        /// Closes and drops any previous connection before opening a new one, so the static field
        /// never holds two connections; opening failures propagate to the caller.
        /// </summary>
        private static void OpenConnection(string connectionString)
        {
            if (_cn != null)
            {
                if (_cn.State == System.Data.ConnectionState.Open)
                    _cn.Close();
                _cn = null;
            }

            _cn = new SqlConnection(connectionString);
            _cn.Open();
        }

        /// <summary>
        /// Runs every entry whose ApplyScript is not No and that has a script, so entries marked
        /// Ask run too unless the caller changed them first. A failing statement is recorded on its
        /// item and the loop continues; the result is true only when no item holds an error.
        /// </summary>
        public static Boolean ExecuteAnalysisScripts(string connectionString)
        {
            if (_sqlInfo == null || !_initContext)
                throw new Exception(Resources.RES_SqlNotInitialized);
            // The checks run in order, so a missing context is reported before a missing analysis,
            // and that before a repeated run.
            if (AnalysisOperations == null || !_startAnalysis)
                throw new Exception(Resources.RES_RepairNotStarted);
            if (_execAnalysis == true)
                throw new Exception(Resources.RES_RepairExecuted);

            try
            {
                OpenConnection(connectionString);
                foreach (var item in AnalysisOperations)
                {
                    if (!String.IsNullOrWhiteSpace(item.ScriptCommand) && item.ApplyScript != ApplyScriptEnum.No)
                    {
                        try
                        {
                            ExecuteNonQuery(String.Format(item.ScriptCommand, item.NewValue));
                            // A success clears any earlier error text on the item, which the final
                            // count relies on.
                            item.ScriptError = String.Empty;
                        }
                        catch (Exception ex)
                        {
                            // The stored text puts the error message first, then the formatted
                            // statement that failed, joined by "\n\r".
                            item.ScriptError = String.Format("{1}\n\r{0}",String.Format(item.ScriptCommand, item.NewValue),ex.Message);
                        }
                    }
                }

                _cn.Close();
            }
            catch (SqlException ex)
            {
                // Only failures outside the per-item try reach here, such as opening the
                // connection; the executed flag stays unset, so the same list can be tried again.
                throw new Exception(Resources.RES_ErrorConnectionSQL, ex);
            }
            catch (Exception ex)
            {
                throw new Exception(Resources.RES_ErrorGettingData, ex);
            }

            _execAnalysis = true;
            // Items that never ran keep whatever ScriptError they already had, so an entry skipped
            // as No counts only if it carries old error text.
            return AnalysisOperations.Count(m => !String.IsNullOrWhiteSpace(m.ScriptError)) == 0;
        }

        /// <summary>
        /// Loads every database from sys.databases, then every file from sys.master_files,
        /// attaching each file to its database by id; the database list must be read first for that
        /// lookup.
        /// </summary>
        private static void GetDatabaseInformation()
        {
            string query = "SELECT database_id, db.[name] AS [DatabaseName], db.recovery_model_desc AS [RecoveryModel], db.[compatibility_level] AS [CompatibilityLevel], db.page_verify_option_desc AS [PageVerify], db.is_auto_create_stats_on, db.is_auto_update_stats_on,db.is_auto_update_stats_async_on, db.is_parameterization_forced, db.snapshot_isolation_state_desc, db.is_read_committed_snapshot_on,db.is_auto_close_on, db.is_auto_shrink_on FROM sys.databases AS db WITH (NOLOCK)";
            // The reader stays open on the shared connection until Close below; another command
            // cannot run on it before then.
            SqlDataReader res = ExecuteQuery(query);
            while (res.Read())
            {
                var db = new SqlDatabaseInfo();
                db.DatabaseId = Int32.Parse(res["database_id"].ToString());
                db.Name = res["DatabaseName"].ToString();
                db.RecoveryMode = res["RecoveryModel"].ToString();
                db.DBCompatibility = Int32.Parse(res["CompatibilityLevel"].ToString());
                db.PageVerifyOption = res["PageVerify"].ToString();
                // Bit columns come back as booleans whose text is "True" or "False", so the
                // upper-cased comparison maps them to bool.
                db.AutoCreateStats = res["is_auto_create_stats_on"].ToString().ToUpper().Equals("TRUE");
                db.AutoUpdateStats = res["is_auto_update_stats_on"].ToString().ToUpper().Equals("TRUE");
                db.AutoUpdateStatsAsync = res["is_auto_update_stats_async_on"].ToString().ToUpper().Equals("TRUE");
                db.ParameterizationForced = res["is_parameterization_forced"].ToString().ToUpper().Equals("TRUE");
                db.ReadCommittedSnapshot = res["is_read_committed_snapshot_on"].ToString().ToUpper().Equals("TRUE");
                db.AutoClose = res["is_auto_close_on"].ToString().ToUpper().Equals("TRUE");
                db.AutoShrink = res["is_auto_shrink_on"].ToString().ToUpper().Equals("TRUE");
                _sqlInfo.Databases.Add(db);
            }

            res.Close();

            // Size arrives in 8 KB pages; dividing by 128.0 and converting to bigint yields whole
            // MB, so 2560 pages become 20.
            query = "SELECT database_id, [file_id], type, name, physical_name, is_percent_growth, growth, CONVERT( bigint, size/128.0) AS size, max_size FROM sys.master_files;";
            res = ExecuteQuery(query);
            while (res.Read())
            {
                var file = new SqlDatabaseFileInfo();
                file.FileId = Int32.Parse(res["file_id"].ToString());
                file.FileName = res["name"].ToString();
                file.FilePath = res["physical_name"].ToString();
                file.FileSize = Int32.Parse(res["size"].ToString());
                file.FileType = Int32.Parse(res["type"].ToString());
                file.PercenteGrowth = res["is_percent_growth"].ToString().ToUpper().Equals("TRUE");
                file.MaxSize = Int32.Parse(res["max_size"].ToString());
                // Positive max_size values are converted from pages to MB, 2560 to 20, while -1
                // and 0 pass through unchanged for the checks in StartAnalysis.
                if (file.MaxSize > 0)
                    file.MaxSize = file.MaxSize / 128;
                // Percentage growth is kept as the percentage itself, while page-based growth is
                // divided into MB, so 8192 pages become 64 MB.
                if (file.PercenteGrowth)
                    file.Growth = Int32.Parse(res["growth"].ToString());
                else
                    file.Growth = Int32.Parse(res["growth"].ToString()) / 128;
                // Ids are matched as text, and each file is appended to the Files list of the
                // database with the same id.
                _sqlInfo.Databases.FirstOrDefault(m => m.DatabaseId.ToString() == res["database_id"].ToString()).Files.Add(file);
            }

            res.Close();
        }

        /// <summary>
        /// Fills the server part of the snapshot in three reads: server properties, CPU and memory
        /// from sys.dm_os_sys_info, and the twelve sys.configurations values StartAnalysis checks.
        /// </summary>
        private static void GetSqlServerInformation()
        {
            // Turns on 'show advanced options' and reconfigures before any reads; this is a
            // server-wide setting change made during initialization and it stays after the engine
            // finishes.
            ExecuteNonQuery("EXEC sys.sp_configure 'show advanced options', 1; RECONFIGURE;");
            SqlDataReader res = ExecuteQuery("SELECT SERVERPROPERTY('MachineName') AS [MachineName], SERVERPROPERTY('InstanceName') AS [Instance], SERVERPROPERTY('IsClustered') AS [IsClustered], SERVERPROPERTY('ProductVersion') AS [ProductVersion], SERVERPROPERTY('Edition') AS [Edition], @@version [Version]");
            res.Read();
            _sqlInfo.ServerName = res["MachineName"].ToString();
            _sqlInfo.InstanceName = res["Instance"].ToString();
            // IsClustered maps 0 to false and any other integer to true.
            _sqlInfo.IsClustered = Int32.Parse(res["IsClustered"].ToString()) == 0 ? false : true;
            // Kept as the split parts of the version string; element 0, the major version, drives
            // the memory query below and the compatibility and ad hoc checks.
            _sqlInfo.ProductVersion = res["ProductVersion"].ToString().Split('.');
            // The instance counts as 32-bit whenever the edition text lacks "64-bit".
            _sqlInfo.Is32BitSqlServer = !(res["Edition"].ToString().Contains("64-bit"));
            res.Close();

            var query = "";
            // The memory column differs by version: bytes on 9 and 10, KB on 11 and later. Both forms
            // are converted to MB.
            switch (_sqlInfo.ProductVersion[0])
            {
                case "9":
                case "10":
                    query = "SELECT cpu_count AS [LogicalCPUCount], hyperthread_ratio AS [HyperthreadRatio], cpu_count/hyperthread_ratio AS [PhysicalCPUCount], physical_memory_in_bytes/1048576 AS [PhysicalMemory] FROM sys.dm_os_sys_info";
                    break;
                case "11":
                case "12":
                default:
                    query = "SELECT cpu_count AS [LogicalCPUCount], hyperthread_ratio AS [HyperthreadRatio], cpu_count/hyperthread_ratio AS [PhysicalCPUCount], physical_memory_kb/1024 AS [PhysicalMemory] FROM sys.dm_os_sys_info";
                    break;
            }

            res = ExecuteQuery(query);
            res.Read();
            _sqlInfo.LogicalCpuCount = Int32.Parse(res["LogicalCPUCount"].ToString());
            _sqlInfo.PhysicalCpuCount = Int32.Parse(res["PhysicalCPUCount"].ToString());
            _sqlInfo.HyperthreadRatio = Int32.Parse(res["HyperthreadRatio"].ToString());
            _sqlInfo.TotalMemory = Int32.Parse(res["PhysicalMemory"].ToString());
            res.Close();

            if (_sqlInfo.ServerName.Equals(Environment.MachineName, StringComparison.InvariantCultureIgnoreCase))
            {
                _sqlInfo.IsRemoteSql = false;
                _sqlInfo.Is32BitSystem = !Environment.Is64BitOperatingSystem;
                _sqlInfo.LogicalCpuCount = LogicalCpu();
                _sqlInfo.PhysicalCpuCount = PhysicalCpu();
                // On the local machine all three CPU figures are replaced by WMI values; calling
                // LogicalCpu twice queries WMI twice.
                _sqlInfo.HyperthreadRatio = LogicalCpu() / CpuCores();
            }
            else
            {
                _sqlInfo.IsRemoteSql = true;
                // A remote server keeps the DMV CPU figures and takes its bitness from the SQL
                // edition, since the local OS says nothing about it.
                _sqlInfo.Is32BitSystem = _sqlInfo.Is32BitSqlServer;
            }

            // Only these twelve options are read; the switch below maps each name to its snapshot
            // field and ignores anything else.
            query = "SELECT name, value, value_in_use FROM sys.configurations WHERE name IN ('affinity I/O mask','affinity mask','affinity64 I/O mask','affinity64 mask','awe enabled','cost threshold for parallelism','fill factor (%)','lightweight pooling','max degree of parallelism','max server memory (MB)','optimize for ad hoc workloads','priority boost')";
            res = ExecuteQuery(query);
            while (res.Read())
            {
                switch (res["name"].ToString())
                {
                    case "affinity I/O mask":
                        // Every option reads the configured value column, not value_in_use, so a
                        // pending change that has not been applied yet is what gets compared.
                        _sqlInfo.AffinityIOMask = Int32.Parse(res["value"].ToString());
                        break;
                    case "affinity mask":
                        _sqlInfo.AffinityMask = Int32.Parse(res["value"].ToString());
                        break;
                    case "affinity64 I/O mask":
                        _sqlInfo.Affinity64IOMask = Int32.Parse(res["value"].ToString());
                        break;
                    case "affinity64 mask":
                        _sqlInfo.Affinity64Mask = Int32.Parse(res["value"].ToString());
                        break;
                    case "awe enabled":
                        // The on/off options become true only for exactly 1.
                        _sqlInfo.AweEnabled = Int32.Parse(res["value"].ToString()) == 1;
                        break;
                    case "cost threshold for parallelism":
                        _sqlInfo.CostThresholdParallelism = Int32.Parse(res["value"].ToString());
                        break;
                    case "fill factor (%)":
                        _sqlInfo.IndexFillFactor = Int32.Parse(res["value"].ToString());
                        break;
                    case "lightweight pooling":
                        _sqlInfo.LightweightPooling = Int32.Parse(res["value"].ToString()) == 1;
                        break;
                    case "max degree of parallelism":
                        _sqlInfo.MaxDOP = Int32.Parse(res["value"].ToString());
                        break;
                    case "max server memory (MB)":
                        _sqlInfo.MaxServerMemory = Int32.Parse(res["value"].ToString());
                        break;
                    case "optimize for ad hoc workloads":
                        _sqlInfo.OptimizeAdhocWorkloads = Int32.Parse(res["value"].ToString()) == 1;
                        break;
                    case "priority boost":
                        _sqlInfo.PriorityBoost = Int32.Parse(res["value"].ToString()) == 1;
                        break;
                }
            }

            res.Close();
        }

        /// <summary>
        /// The command is disposed when the method returns but the returned reader stays open on
        /// the shared connection; callers must close it before issuing the next command.
        /// </summary>
        private static SqlDataReader ExecuteQuery(string query)
        {
            using (SqlCommand cmd = new SqlCommand())
            {
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.Connection = _cn;
                cmd.CommandText = query;

                return cmd.ExecuteReader();
            }
        }

        /// <summary>
        /// Runs a statement on the shared connection and discards any row count; failures surface
        /// as exceptions to the caller, which ExecuteAnalysisScripts catches per item.
        /// </summary>
        private static void ExecuteNonQuery(string query)
        {
            using (SqlCommand cmd = new SqlCommand())
            {
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.Connection = _cn;
                cmd.CommandText = query;

                cmd.ExecuteNonQuery();
            }
        }
        #endregion
    }
}
