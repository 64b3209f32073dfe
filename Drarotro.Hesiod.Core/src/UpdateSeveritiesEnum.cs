namespace Drarotro.Hesiod.Core
{
    /// <summary>
    /// Lowest update SeverityType installed; the same numbers EngineManager uses for releases.
    /// </summary>
    public enum UpdateSeveritiesEnum
    {
        All = 1,
        Required = 4,
        Critical = 5
    }
}
