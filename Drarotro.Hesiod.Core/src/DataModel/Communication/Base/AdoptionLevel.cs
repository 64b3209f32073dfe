namespace Drarotro.Hesiod.DataModel.Communication.Base
{
    /// <summary>
    /// How far the client takes part in early adoption of releases, sent with the update requests.
    /// </summary>
    public enum AdoptionLevel
    {
        NotSend = 0
    }
}
