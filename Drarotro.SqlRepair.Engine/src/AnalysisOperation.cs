using System.Linq;

namespace Drarotro.SqlRepair.Engine
{
    /// <summary>
    /// Class describing each opration that the user can execute or not.
    /// </summary>
    public class AnalysisOperation
    {
        /// <summary>
        /// Represents the operation's unique identifier.
        /// </summary>
        public int OperationId { get; set; }
        /// <summary>
        /// Represents the source of the information of the current operation (DataBase or File).
        /// </summary>
        public SourceTypeEnum SourceType { get; set; }
        /// <summary>
        /// Message that identifies the operation
        /// </summary>
        public string Message { get; set; }
        /// <summary>
        /// Tooltip that allows the users to understand what is happening behind the scenes.
        /// </summary>
        public string Tooltip { get; set; }
        /// <summary>
        /// Represents the current value of the property that identifies the operation.
        /// </summary>
        public object CurrentValue { get; set; }
        /// <summary>
        /// Represents the new, expected value of the property that identifies the operation
        /// </summary>
        public object NewValue { get; set; }
        /// <summary>
        /// Command that will modify the SQL Engine.
        /// </summary>
        public string ScriptCommand { get; set; }
        /// <summary>
        /// Indicates whether or not the script associated to this operation should be applied when orecestrating the applying of multiple scripts. 
        /// This orchestration can be made either by dependencies (apply many scripts, one after another) or by transations (apply sciprts combined 
        /// in a single transaction, all at once).
        /// </summary>
        public ApplyScriptEnum ApplyScript { get; set; }
        /// <summary>
        /// The nome of the database this operation should be applied to. Applies only to information sourced from the database.
        /// </summary>
        public string DatabaseName { get; set; }
        /// <summary>
        /// The name of the database file this operation should be applied to. Applies only to information sourced from the file.
        /// </summary>
        public string FileName { get; set; }
        /// <summary>
        /// Represents the outcome of applying this operation.
        /// </summary>
        public string ScriptError { get; set; }

    }
}
