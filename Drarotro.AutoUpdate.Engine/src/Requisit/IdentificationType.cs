namespace Drarotro.AutoUpdate.Engine.Requisit
{
    /// <summary>
    /// Types of identification methods for locating requirements on client workstations.
    /// </summary>
    internal enum IdentificationType
    {
        /// <summary>
        /// Explicit values keep stored or transmitted numbers stable if members are reordered.
        /// </summary>
        RegistrySearch = 0,
        FileSearch = 1
    }
}
