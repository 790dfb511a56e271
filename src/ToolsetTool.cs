using System.Xml.XPath;

namespace ToolsetManagement.Core
{
    /// <summary>
    /// A tool listed under Tools in the manifest, known by its Name attribute.
    /// </summary>
    public class ToolsetTool
    {
        public const string XmlTag = "Tool";

        public string Name { get; private set; }

        private ToolsetTool()
        {
        }

        /// <summary>
        /// Create a ToolsetTool from an XML node; returns null when the node is not a Tool element.
        /// </summary>
        public static ToolsetTool FromXml(XPathNavigator nav)
        {
            ToolsetTool tool = null;
            if (nav.LocalName == XmlTag)
            {
                tool = new ToolsetTool();
                tool.Name = nav.GetAttribute("Name", "");
            }
            return tool;
        }
    }
}
