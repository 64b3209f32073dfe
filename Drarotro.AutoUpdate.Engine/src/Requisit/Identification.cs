/*
 * Pairs an identification type with the requisit test that checks it.
 */
namespace Drarotro.AutoUpdate.Engine.Requisit
{
    class Identification
    {
        public IdentificationType Type { get; set; }
        public RequisitTest Test { get; set; }
    }
}
