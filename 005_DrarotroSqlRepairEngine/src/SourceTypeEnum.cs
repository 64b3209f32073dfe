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
        DatabaseFileConfiguration
    }
}
