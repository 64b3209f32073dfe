using System;

namespace Drarotro.SqlRepair.Wizard
{
    /// <summary>
    /// IStep Interface
    /// </summary>
    public interface IStep
    {
        /// <summary>
        /// Ready
        /// </summary>
        Boolean Ready { get; }
       
        /// <summary>
        /// Not Ready Message
        /// </summary>
        String NotReadyMessage { get; }

        /// <summary>
        /// Is Showed
        /// </summary>
        Boolean IsShowed { get; }

        /// <summary>
        ///  Initialize
        /// </summary>
        void Initialize();
    }
}
