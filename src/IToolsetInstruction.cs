using System.Collections.Generic;

namespace ToolsetManagement.Core
{
    /// <summary>
    /// One step of a manifest component, run with the component's keywords filled in.
    /// </summary>
    public interface IToolsetInstruction
    {
        /// <summary>
        /// The XML tag of the instruction.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Run the instruction; a failure is thrown as a ToolsetInstructionException.
        /// </summary>
        void Execute(Dictionary<string, string> keywords);
    }
}
