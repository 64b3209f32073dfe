namespace Drarotro.SqlRepair.Wizard
{
    /// <summary>
    /// Step 7: the closing text, laid out as the welcome step.
    /// </summary>
    public class SQLServerConfigFinishStep : SqlRepairWelcomeStep
    {
        public SQLServerConfigFinishStep()
            : base("The SQL Server repair is finished.\n\nClick Exit to close the wizard.")
        {
        }
    }
}
