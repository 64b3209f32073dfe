// Example: the SQL repair engine's jobs (analyse, apply, analyse again) against the SQL Server
// given by a connection string, e.g. the stand-in in stubs/SqlServer (see the README).
using System;
using Drarotro.SqlRepair.Engine;

namespace SqlRepairEngineExample
{
    static class Program
    {
        static void Main(string[] args)
        {
            // args[0] is the connection string; the same one is passed to ExecuteAnalysisScripts.
            SqlEngine.InitContext(args[0]);
            SqlEngine.StartAnalysis();
            Console.WriteLine("Proposed:");
            Print();

            // Every proposed operation is marked to be applied.
            foreach (var operation in SqlEngine.AnalysisOperations)
                operation.ApplyScript = ApplyScriptEnum.Yes;
            SqlEngine.ExecuteAnalysisScripts(args[0]);
            Console.WriteLine("Applied:");
            foreach (var operation in SqlEngine.AnalysisOperations)
                Console.WriteLine("  " + operation.OperationId + ": " + (operation.ScriptError == "" ? "ok" : operation.ScriptError));

            // The context is set up again and the analysis rerun, so the list printed next is what
            // the engine still proposes once the scripts have run.
            SqlEngine.InitContext(args[0]);
            SqlEngine.StartAnalysis();
            Console.WriteLine("Still proposed after applying:");
            Print();
        }

        static void Print()
        {
            foreach (var o in SqlEngine.AnalysisOperations)
                Console.WriteLine("  " + o.OperationId + " " + o.SourceType + " " + o.DatabaseName + " " + o.FileName + ": " + o.CurrentValue + " -> " + o.NewValue + "  (" + o.Message + ")");
            // With no operations the loop prints nothing, so this line says so.
            if (SqlEngine.AnalysisOperations.Count == 0)
                Console.WriteLine("  (nothing)");
        }
    }
}
