using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;

namespace ToolsetManagement.Core
{
    /// <summary>
    /// Provides a ToolsetInstruction that can check the operating system on a machine for matching information.
    /// 
    /// Example:
    /// <CheckOperatingSystem Platform="32"/>
    /// </summary>
    public class CheckOperatingSystemInstruction : IToolsetInstruction
    {
        public const string XmlTag = "CheckOperatingSystem";

        #region IToolsetInstruction Members

        public string Name
        {
            get { return XmlTag; }
        }

        #endregion

        public string Version { get; set; }

        public string Platform { get; set; }

        public CheckOperatingSystemInstruction()
        {
        }

        /// <param name="version">Version of the operating system to match against "XP", "Vista" or ""Win7"</param>
        /// <param name="platform">Platform of the operating system "32" or "64"</param>
        public CheckOperatingSystemInstruction(string version, string platform)
        {
            Version = version;
            Platform = platform;
        }

        /// <summary>
        /// Execute the instruction to check the operating system. If the parameters don't match against the current system then a ToolsetInstructionException is thrown with the parameters of this object.
        /// </summary>
        public void Execute(Dictionary<string, string> keywords)
        {
            // An empty Version skips the version check, and an empty Platform skips the platform
            // check, so an element with neither attribute always passes.
            if (!String.IsNullOrEmpty(Version))
            {
                // Check to see if we're running the correct version of the operating system
                OperatingSystem osversion = Environment.OSVersion;
                System.Version osversionentry = osversion.Version;
                String major = osversionentry.Major.ToString();
                String minor = osversionentry.Minor.ToString();
                String osver = "Unknown";
                // Version matching runs by major and minor numbers: 5.x is "XP", 6.0 is "Vista",
                // 6.1 is "Win7".
                if ((major == "5") && (Version == "XP"))
                {
                    osver = "XP";
                }
                else if ((major == "6") && (minor == "0") && (Version == "Vista"))
                {
                    osver = "Vista";
                }
                else if ((major == "6") && (minor == "1") && (Version == "Win7"))
                {
                    osver = "Win7";
                }
                // osver is only set when the running system equals the requested Version, so any
                // other system or an unknown Version name leaves "Unknown" and the check fails.
                if (Version != osver)
                {
                    string message = String.Format("Operating system does not match. Need \"{0}\" but running \"{1}\"", Version, osver);
                    // The thrown exception lists Name, Version and Platform in Parameters so the
                    // caller can report which check failed.
                    throw new ToolsetInstructionException(message) { Parameters = { { "Name", Name }, { "Version", Version }, { "Platform", Platform } } };
                }
            }
            if (!String.IsNullOrEmpty(Platform))
            {
                // Check to see if we're running the operating system on the correct platform
                String processorarch = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE", EnvironmentVariableTarget.Machine);
                string machineplatform = "Unknown";
                // Only "x86" counts as 32-bit; any other value, including a missing variable, is
                // treated as "64".
                if (processorarch == "x86")
                {
                    machineplatform = "32";
                }
                else
                {
                    machineplatform = "64";
                }
                if (Platform != machineplatform)
                {
                    string message = String.Format("Platform does not match. Need \"{0}\" but running \"{1}\"", Platform, machineplatform);
                    throw new ToolsetInstructionException(message) { Parameters = { { "Name", Name }, { "Version", Version }, { "Platform", Platform } } };
                }
            }
        }

        /// <summary>
        /// Create a CheckOperatingSystemInstruction object from an XML node.
        /// </summary>
        public static CheckOperatingSystemInstruction FromXml(XPathNavigator nav)
        {
            // Returns null when the node is not a CheckOperatingSystem element.
            CheckOperatingSystemInstruction win = null;
            if (nav.LocalName == XmlTag)
            {
                win = new CheckOperatingSystemInstruction();
                String version = nav.GetAttribute("Version", "");
                if (!String.IsNullOrEmpty(version))
                {
                    win.Version = version;
                }
                String platform = nav.GetAttribute("Platform", "");
                if (!String.IsNullOrEmpty(platform))
                {
                    win.Platform = platform;
                }
            }
            return win;
        }
    }
}
