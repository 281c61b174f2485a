using System;

namespace Obtanix.Automation
{
    /// <summary>
    /// The interface representing parameters values.
    /// </summary>
    public interface IValue
    {
        /// <summary>
        /// The time the current value was last updated.
        /// </summary>
        DateTime TimeStamp { get; }

        /// <summary>
        /// If the current value cannot be read this property should
        /// be set with an error memo describing why.
        /// </summary>
        string ErrorMessage { get; }
   }
}
