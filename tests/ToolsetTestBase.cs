/*
 * Gives every test instance a GUID-named toolset folder and HKCU key, and deletes both in Dispose,
 * which xUnit calls after each test. The helpers build manifest XML as strings, write it to
 * manifest.xml and load it through Toolset.LoadFrom, so tests go through the real loader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.XPath;
using Microsoft.Win32;
using ToolsetManagement.Core;
using Xunit;

namespace ToolsetManagement.Core.Tests
{
    /// <summary>
    /// Gives each test its own toolset folder under the temp folder and its own HKCU key, and
    /// deletes both afterwards.
    /// </summary>
    public abstract class ToolsetTestBase : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps parallel or leftover runs from sharing a folder.
        /// </summary>
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "ToolsetTest-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// A new GUID per instance keeps parallel or leftover runs from sharing a key.
        /// </summary>
        protected readonly string Key = @"Software\ToolsetManagementTests-" + Guid.NewGuid().ToString("N");

        protected static Toolset Load(string dir, string toolsetXml)
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "manifest.xml"), "<Toolset>" + toolsetXml + "</Toolset>");
            return Toolset.LoadFrom(dir);
        }

        protected Toolset LoadComponents(string components)
        {
            return Load(Dir, "<Name>T</Name><Components>" + components + "</Components>");
        }

        /// <summary>
        /// A default component named C whose Install holds the given instructions.
        /// </summary>
        protected ToolsetComponent Component(string install)
        {
            // If the load returns null this line throws. Single also throws unless exactly one
            // default component was read.
            return LoadComponents("<Component Name=\"C\" IsDefault=\"true\"><Install>" + install + "</Install></Component>").DefaultComponents.Single();
        }

        protected static List<IToolsetInstruction> Instructions(string xml)
        {
            // Wrapping the XML in an Install node mirrors a component's Install section. It skips
            // Toolset loading, so parse errors reach the caller as thrown.
            XPathNavigator nav = new XPathDocument(new StringReader("<Install>" + xml + "</Install>")).CreateNavigator();
            return ToolsetComponent.GetInstructions(nav.SelectSingleNode("Install"));
        }

        /// <summary>
        /// A Registry instruction on this test's key.
        /// </summary>
        protected string Reg(string actions, string attributes = "")
        {
            // attributes is inserted as is, so it must begin with a space.
            return "<Registry Root=\"HKCU\" Key=\"" + Key + "\"" + attributes + ">" + actions + "</Registry>";
        }

        protected object RegValue(string name)
        {
            using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(Key))
            {
                // Returns null both when the key is absent and when the value is absent.
                return rk == null ? null : rk.GetValue(name);
            }
        }

        public void Dispose()
        {
            // Passing false lets tests that never created the key clean up without an error.
            Registry.CurrentUser.DeleteSubKeyTree(Key, false);
            if (Directory.Exists(Dir))
            {
                Directory.Delete(Dir, true);
            }
        }
    }
}
