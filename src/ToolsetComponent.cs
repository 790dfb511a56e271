/*
 * Parses one Component element of the manifest into four instruction lists: checking installation,
 * installing, uninstalling and finding a running program. It runs those lists against the keyword
 * table it was built with. Each list is executed in document order, and the first exception stops
 * the run. IsInstalled turns that exception into false, while Install and UnInstall let it
 * propagate to the caller.
 */
using System;
using System.Collections.Generic;
using System.Xml.XPath;

namespace ToolsetManagement.Core
{
    public class ToolsetComponent
    {
        private List<IToolsetInstruction> _checkInstalledInstructions = new List<IToolsetInstruction>();
        private List<IToolsetInstruction> _installInstructions = new List<IToolsetInstruction>();
        private List<IToolsetInstruction> _uninstallInstructions = new List<IToolsetInstruction>();
        private List<IToolsetInstruction> _checkIfRunningInstructions = new List<IToolsetInstruction>();

        /// <summary>
        /// Keyword table from the owning toolset, passed unchanged to every instruction this
        /// component runs.
        /// </summary>
        Dictionary<string, string> _keywords;


        private ToolsetComponent(Dictionary<string, string> keywords)
        {
            _keywords = keywords;
        }

        public string Name { get; private set; }
        public bool IsDefault { get; private set; }
        public string GuiLabelDo {get; private set;}
        public string GuiLabelUnDo { get; private set; }
        

        /// <summary>
        /// Returns the executable name of the first CheckIfRunning instruction and copies its
        /// description and plugin registry location into the ref arguments; with none, it returns
        /// null and leaves the arguments untouched. The typed foreach casts each entry, so this
        /// list must hold only CheckIfRunningInstruction objects.
        /// </summary>
        public string ExeToCheckIfRunning(ref string description, ref string pluginRoot, ref string pluginKey)
        {
            foreach (CheckIfRunningInstruction instruction in _checkIfRunningInstructions)
            {
                if (instruction.Name.Equals(CheckIfRunningInstruction.XmlTag))
                {
                    description = instruction.Description;
                    pluginRoot = instruction.pluginRoot;
                    pluginKey = instruction.pluginKey;
                    return instruction.executableName;
                }
            }
            return null;
        }
        public bool? IsInstalled
        {
            get
            {
                // Null means the component has no install checks, so its state is unknown;
                // otherwise the result is true only when every check runs without throwing.
                if (_checkInstalledInstructions.Count > 0)
                {
                    try
                    {
                        ExecuteInstructions(_checkInstalledInstructions, _keywords);
                    }
                    catch
                    {
                        return false;
                    }
                    return true;
                }
                return null;
            }
        }

        public bool CanUninstall
        {
            get
            {
                if (_uninstallInstructions.Count > 0)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Builds instructions from the direct child elements in document order; tags matching none
        /// of the cases are ignored.
        /// </summary>
        public static List<IToolsetInstruction> GetInstructions(XPathNavigator nav)
        {
            List<IToolsetInstruction> instructions = new List<IToolsetInstruction>();

            foreach (XPathNavigator nvg in nav.SelectChildren(XPathNodeType.Element))
            {
                switch (nvg.LocalName)
                {
                    case CheckIfRunningInstruction.XmlTag:
                        instructions.Add(CheckIfRunningInstruction.FromXml(nvg));
                        break;
                    case CheckOperatingSystemInstruction.XmlTag:
                        instructions.Add(CheckOperatingSystemInstruction.FromXml(nvg));
                        break;
                    case EnvironmentInstruction.XmlTag:
                        instructions.Add(EnvironmentInstruction.FromXml(nvg));
                        break;
                    case ExecInstruction.XmlTag:
                        instructions.Add(ExecInstruction.FromXml(nvg));
                        break;
                    case RegistryInstruction.XmlTag:
                        instructions.Add(RegistryInstruction.FromXml(nvg));
                        break;
                    case ConditionalInstructions.XmlTag:
                        instructions.Add(ConditionalInstructions.FromXml(nvg));
                        break;
                    case FailInstruction.XmlTag:
                        instructions.Add(FailInstruction.FromXml(nvg));
                        break;
                }

            }
            return instructions;
        }

        public static ToolsetComponent FromXml(XPathNavigator nav, Dictionary<string, string> keywords)
        {
            ToolsetComponent component = null;
            if (nav.LocalName == "Component")
            {
                component = new ToolsetComponent(keywords);
            }
            component.Name = nav.GetAttribute("Name", "");
            // IsDefault is optional and defaults to false; bool.Parse accepts true or false in any
            // letter case, and anything else fails with the XML in the message.
            string isDef = nav.GetAttribute("IsDefault", "");
            if (!string.IsNullOrEmpty(isDef))
            {
                try
                {
                    component.IsDefault = bool.Parse(isDef);
                }
                catch (Exception ex)
                {
                    throw new ApplicationException(string.Format("Unable to parse IsDefault value of \"{0}\"\n{1}", isDef, nav.OuterXml), ex);
                }
            }

            XPathNavigator nvg = nav.SelectSingleNode("InstallCheck");
            if (nvg != null)
            {
                component._checkInstalledInstructions.AddRange(GetInstructions(nvg));
                // The InstallCheck GuiLabel becomes the undo label and the Install GuiLabel the do
                // label; each is empty when the attribute is absent and null when its section is
                // absent.
                component.GuiLabelUnDo = nvg.GetAttribute("GuiLabel", "");
            }

            nvg = nav.SelectSingleNode("Install");
            if (nvg != null)
            {
                component._installInstructions.AddRange(GetInstructions(nvg));
                component.GuiLabelDo = nvg.GetAttribute("GuiLabel", "");
            }

            // An absent Uninstall section leaves CanUninstall false, which makes Disable skip the
            // component when it is optional.
            nvg = nav.SelectSingleNode("Uninstall");
            if (nvg != null)
            {
                component._uninstallInstructions.AddRange(GetInstructions(nvg));
            }

            nvg = nav.SelectSingleNode("CheckIfRunning");
            if (nvg != null)
            {
                component._checkIfRunningInstructions.AddRange(GetInstructions(nvg));
            }
            return component;
        }

        public void Install()
        {
            ExecuteInstructions(_installInstructions, _keywords);
        }

        public void UnInstall()
        {
            ExecuteInstructions(_uninstallInstructions, _keywords);
        }

        /// <summary>
        /// Stops at the first instruction that throws; earlier instructions are not undone.
        /// </summary>
        private void ExecuteInstructions(List<IToolsetInstruction> instructions, Dictionary<string, string> keywords)
        {
            foreach (IToolsetInstruction instruction in instructions)
            {
                instruction.Execute(keywords);
            }
        }

    }
}
