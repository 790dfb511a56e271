/*
 * Creates an instruction whose only effect is to throw ToolsetInstructionException, so placing it
 * in a Test block makes that test fail.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;

namespace ToolsetManagement.Core
{
    /// <summary>
    /// Always fails when executed.
    /// </summary>
    public class FailInstruction : IToolsetInstruction
    {
        public const string XmlTag = "Fail";

        public string Name
        {
            get { return XmlTag; }
        }

        /// <summary>
        /// Created a FailInstruction from Xml.
        /// </summary>
        public static FailInstruction FromXml(XPathNavigator nav)
        {
            FailInstruction fail = null;
            if (nav.LocalName == XmlTag)
            {
                fail = new FailInstruction();
            }
            return fail;
        }

        /// <summary>
        /// Throw a ToolsetInstructionException.
        /// </summary>
        public void Execute(Dictionary<string, string> keywords)
        {
            // Inside a Condition test this counts as a false test; anywhere else the exception
            // passes to the caller.
            throw new ToolsetInstructionException("Fail instruction executed.");
        }
    }
}
