/*
 * Maps an identification type name, case-insensitively, to its enum value. Any name other than
 * FileSearch, including unknown ones, becomes RegistrySearch, and a null name throws.
 */
namespace Drarotro.AutoUpdate.Engine.Requisit
{
    class IdentificationTypeHelper
    {
        internal IdentificationType StringToIdentificationType(string type)
        {
            switch (type.ToUpper())
            {
                case "REGISTRYSEARCH":
                    return IdentificationType.RegistrySearch;
                case "FILESEARCH":
                    return IdentificationType.FileSearch;
                default:
                    return IdentificationType.RegistrySearch;
            }
        }
    }
}
