using System;

namespace ToolsetManagement.Core
{
    /// <summary>
    /// Defines a generic message that's sent up from an instruction during a ToolsetComponent run.
    /// </summary>
    public class GenericMessageEventArgs : EventArgs
    {
        /// <summary>
        /// The message that was raised.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Leaves Message null.
        /// </summary>
        public GenericMessageEventArgs() { }

        /// <summary>
        /// Construct a GenericMessageEventArgs
        /// </summary>
        /// <param name="message">The message for this GenericMessageEventArgs</param>
        public GenericMessageEventArgs(string message)
        {
            Message = message;
        }
    }
}
