using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using System.Diagnostics;
using System.ComponentModel;

namespace ToolsetManagement.Core
{
    /// <summary>
    /// Provides a process that, given a Main Module version and title, checks if the application is running
    /// </summary>
    internal class CheckIfRunningInstruction : IToolsetInstruction
    {
        public const string XmlTag = "CheckExeRunning";

        public string Name
        {
            get { return XmlTag; }
        }

        public string executableName
        {
            get;
            set;
        }

        public string Description
        {
            get;
            set;
        }

        public string pluginRoot
        {
            get;
            set;
        }

        public string pluginKey
        {
            get;
            set;
        }

        void IToolsetInstruction.Execute(Dictionary<string, string> keywords)
        {
            // Loop through the processes that are running
            Process[] processArray = Process.GetProcesses();

            string[] splitter = new string[]{".exe"};
            string[] splitResult;
            // Each running process is compared by ProcessName, which has no ".exe" suffix, so the
            // configured name is cut at its first ".exe"; for "tool.exe" the name compared is
            // "tool".
            for(int j = 0; j < processArray.Length; j++)
            {
                splitResult = executableName.Split(splitter, 2, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    // The match is exact and case sensitive, so "Tool.exe" never matches a process
                    // named "tool".
                    if(processArray[j].ProcessName.Equals(splitResult[0]))
                    {
                        // Only a process whose name matches and whose file description equals
                        // Description counts as running; a same-named process with another description
                        // is ignored.
                        string Title = processArray[j].MainModule.FileVersionInfo.FileDescription;
                        if(String.Equals(Title, Description))
                        {
                            // The inner exception carries the application's description and the outer
                            // one the message, so a caller can show which application to close.
                            ToolsetInstructionException tie = new ToolsetInstructionException(Description);
                            throw new ToolsetInstructionException("The following application must be closed before continuing:", tie);
                        }
                    }
                }
                // A process that has exited or cannot be read (another user, another bitness) is
                // skipped.
                catch (Win32Exception) { }
                catch (InvalidOperationException) { }
            }
        }

        /// <summary>
        /// Initialize this instance with XML navigator
        /// </summary>
        /// <param name="nav">XML Navigator to pull exe and title from</param>
        public static CheckIfRunningInstruction FromXml(XPathNavigator nav)
        {
            // Returns null when the node is not a CheckExeRunning element; attributes that are
            // absent or empty leave their properties null.
            CheckIfRunningInstruction instruction = null;
            // Make sure we're checking the right section of XML
            if (nav.LocalName == XmlTag)
            {
                instruction = new CheckIfRunningInstruction();

                String name = nav.GetAttribute("Name", "");
                if (!String.IsNullOrEmpty(name))
                {
                    instruction.executableName = name;
                }
                String desc = nav.GetAttribute("Description", "");
                if (!String.IsNullOrEmpty(desc))
                {
                    instruction.Description = desc;
                }
                String root = nav.GetAttribute("pluginRoot", "");
                if (!String.IsNullOrEmpty(root))
                {
                    instruction.pluginRoot = root;
                }
                String key = nav.GetAttribute("pluginKey", "");
                if (!String.IsNullOrEmpty(key))
                {
                    instruction.pluginKey = key;
                }
            }
            return instruction;
        }
    }
}
