namespace Drarotro.SqlRepair.Engine
{
    public enum SourceTypeEnum
    {
        /// <summary>
        /// No explicit values, so each member's number follows its position and inserting a member
        /// shifts the ones after it.
        /// </summary>
        SqlServerConfiguration,
        DatabaseConfiguration,
        DatabaseFileConfiguration,
        // The wizard's names for the three members above.
        SQLServer = SqlServerConfiguration,
        Database = DatabaseConfiguration,
        File = DatabaseFileConfiguration
    }
}
