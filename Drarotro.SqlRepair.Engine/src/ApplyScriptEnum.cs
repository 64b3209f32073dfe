namespace Drarotro.SqlRepair.Engine
{
    public enum ApplyScriptEnum
    {
        /// <summary>
        /// The values are fixed explicitly, so persisted or compared numbers keep their meaning if
        /// members are reordered.
        /// </summary>
        Yes=0,
        No=1,
        Ask=2,
        // The wizard's names for Yes and No.
        Apply=Yes,
        Skip=No
    }
}
