/*
 * Parses a Condition element into one If block, any number of ElseIf blocks and an optional Else
 * block, then runs them as an if/else-if/else chain. A test counts as true when every instruction
 * in its Test list runs without throwing ToolsetInstructionException. That exception type is the
 * only signal of a false test, so any other exception ends the whole run. The first block whose
 * test passes runs its WhenTrue instructions, and evaluation stops there. Every instruction
 * receives the same keyword dictionary.
 */
using System;
using System.Collections.Generic;
using System.Xml.XPath;

namespace ToolsetManagement.Core
{
    /// <summary>
    /// Defines a block of code within a ConditionalInstruction.
    /// 
    /// When Name is "Else"; the Test Instructions will be empty.
    /// </summary>
    public class ConditionalBlock
    {
        /// <summary>
        /// Holds the element's local name ("If", "ElseIf" or "Else"). ConditionalInstructions sorts
        /// and counts blocks by this exact text, so it keeps the XML casing.
        /// </summary>
        public string Name { get; set; }

        public ConditionalBlock() { }

        private List<IToolsetInstruction> _testInstructions = new List<IToolsetInstruction>();
        private List<IToolsetInstruction> _whenTrueInstructions = new List<IToolsetInstruction>();

        /// <summary>
        /// Builds an If or ElseIf block, which needs both a Test and a WhenTrue child. When several
        /// children share one of these names, only the first is read, because SelectSingleNode
        /// returns the first match.
        /// </summary>
        public static ConditionalBlock CreateTestableBlock(XPathNavigator nav)
        {
            ConditionalBlock block = new ConditionalBlock()
            {
                Name = nav.LocalName
            };
            XPathNavigator testNav = nav.SelectSingleNode("Test");
            if (testNav == null)
            {
                throw new ApplicationException(String.Format("The conditional block \"{0}\" requires a Test block.{1}{2}", nav.LocalName, Environment.NewLine, nav.OuterXml));
            }
            block._testInstructions.AddRange(ToolsetComponent.GetInstructions(testNav));

            XPathNavigator whenNav = nav.SelectSingleNode("WhenTrue");
            if (whenNav == null)
            {
                throw new ApplicationException(String.Format("The conditional block \"{0}\" requires a WhenTrue block.{1}{2}", nav.LocalName, Environment.NewLine, nav.OuterXml));
            }
            block._whenTrueInstructions.AddRange(ToolsetComponent.GetInstructions(whenNav));
            return block;
        }

        /// <summary>
        /// Else children are read directly as instructions with no WhenTrue wrapper. The test list
        /// stays empty because an Else block is never tested.
        /// </summary>
        public static ConditionalBlock CreateElseBlock(XPathNavigator nav)
        {
            ConditionalBlock block = new ConditionalBlock()
            {
                Name = nav.LocalName
            };
            block._whenTrueInstructions.AddRange(ToolsetComponent.GetInstructions(nav));
            return block;
        }

        public static ConditionalBlock FromXml(XPathNavigator nav)
        {
            ConditionalBlock block = null;
            if ((nav.LocalName == "If") || (nav.LocalName == "ElseIf"))
            {
                block = CreateTestableBlock(nav);
            }
            else if (nav.LocalName == "Else")
            {
                block = CreateElseBlock(nav);
            }
            else
            {
                throw new ApplicationException(String.Format("Unrecognized conditional statement \"{0}\"{1}{2}", nav.LocalName, Environment.NewLine, nav.OuterXml));
            }
            return block;
        }

        /// <summary>
        /// Runs the test instructions in order and stops at the first one that throws. Instructions
        /// that already ran keep their side effects even when a later one fails the test.
        /// </summary>
        public void ExecuteTest(Dictionary<string, string> keywords)
        {
            foreach (var instruction in _testInstructions)
            {
                instruction.Execute(keywords);
            }
        }

        public void Execute(Dictionary<string, string> keywords)
        {
            foreach (var instruction in _whenTrueInstructions)
            {
                instruction.Execute(keywords);
            }
        }
    }

    public class ConditionalInstructions : IToolsetInstruction
    {
        public const string XmlTag = "Condition";

        #region IToolsetInstruction Members

        public string Name
        {
            get { return XmlTag; }
        }

        private List<ConditionalBlock> _conditionalBlocks = new List<ConditionalBlock>();

        public static ConditionalInstructions FromXml(XPathNavigator nav)
        {
            ConditionalInstructions condition = null;
            if (nav.LocalName == XmlTag)
            {
                condition = new ConditionalInstructions();
            }

            // Every child element must be an If, ElseIf or Else block, or ConditionalBlock.FromXml
            // throws. Document order is kept, and it sets the order in which ElseIf tests are
            // tried.
            foreach (XPathNavigator conditionalBlockNav in nav.SelectChildren(XPathNodeType.Element))
            {
                condition._conditionalBlocks.Add(ConditionalBlock.FromXml(conditionalBlockNav));
            }
            // Only one If block is allowed. ElseIf and Else blocks are not counted, so several
            // Else blocks pass this check.
            int ifCount = 0;
            foreach (var block in condition._conditionalBlocks)
            {
                if (block.Name == "If")
                {
                    ifCount++;
                }
            }
            if (ifCount == 0)
            {
                throw new ApplicationException(String.Format("ConditionalInstruction must have an <If> block.{0}{1}", Environment.NewLine, nav.OuterXml));
            }
            else if (ifCount > 1)
            {
                throw new ApplicationException(String.Format("ConditionalInstruction cannot have multiple <If> blocks.{0}{1}", Environment.NewLine, nav.OuterXml));
            }
            return condition;
        }

        #endregion

        #region IToolsetInstruction Members

        public void Execute(Dictionary<string, string> keywords)
        {
            ConditionalBlock ifBlock = null;
            List<ConditionalBlock> elseIfBlocks = new List<ConditionalBlock>();
            ConditionalBlock elseBlock = null;
            // Blocks are regrouped by name, so the If is always tested first wherever it appears
            // in the XML. With several Else blocks, the last one read wins.
            foreach (var block in _conditionalBlocks)
            {
                if (block.Name == "If")
                {
                    ifBlock = block;
                }
                else if (block.Name == "ElseIf")
                {
                    elseIfBlocks.Add(block);
                }
                else if (block.Name == "Else")
                {
                    elseBlock = block;
                }
            }

            bool ifSuccess = false;
            if (ifBlock != null)
            {
                try
                {
                    ifBlock.ExecuteTest(keywords);
                    ifSuccess = true;
                }
                catch (ToolsetInstructionException ex)
                {
                    // Without any else block(s) to fall back on, the failure is passed on.
                    if ((elseIfBlocks == null) || (elseIfBlocks.Count == 0))
                    {
                        if (elseBlock == null)
                        {
                            throw ex;
                        }
                    }
                    ifSuccess = false;
                }

                if (ifSuccess)
                {
                    // WhenTrue instructions run outside the try, so their failures reach the
                    // caller instead of being treated as a false test.
                    ifBlock.Execute(keywords);
                    return;
                }
            }

            // Example: the If fails, the first ElseIf fails and the second passes. Only the second
            // ElseIf's WhenTrue runs, and the Else is skipped.
            foreach (var block in elseIfBlocks)
            {
                try 
                {
                    block.ExecuteTest(keywords);
                    ifSuccess = true;
                }
                catch (ToolsetInstructionException)
                {
                    ifSuccess = false;
                }

                if (ifSuccess)
                {
                    block.Execute(keywords);
                    return;
                }
            }
            // Reached when no test passed. If ElseIf blocks exist but there is no Else, the If
            // failure was already swallowed, and the condition finishes without error.
            if (elseBlock != null)
            {
                elseBlock.Execute(keywords);
            }
        }

        #endregion
    }
}
