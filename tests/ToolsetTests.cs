/*
 * Covers the toolset-level operations: loading the manifest, MakeCurrent, Disable, Remove,
 * per-component state and equality. Core builds a default component whose InstallCheck passes only
 * after Install has written Dir as the expanded toolset folder. Optional builds components that
 * count as installed when a registry value of the same name is "1", and that uninstall by removing
 * it. Messages records MessageAvailable events in the order they are raised.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using ToolsetManagement.Core;
using Xunit;

namespace ToolsetManagement.Core.Tests
{
    public class ToolsetTests : ToolsetTestBase
    {
        /// <summary>
        /// A default component that sets this test's key to the toolset folder, and checks it.
        /// </summary>
        private string Core()
        {
            // InstallCheck needs both the key and the Dir value, so Core reads as not installed
            // before MakeCurrent.
            return "<Component Name=\"Core\" IsDefault=\"true\">"
                + "<InstallCheck>" + Reg("<CheckIfExists/><Check Name=\"Dir\" Type=\"REG_SZ\" Value=\"{TOOLSETDIR}\"/>") + "</InstallCheck>"
                + "<Install>" + Reg("<Set Name=\"Dir\" Type=\"REG_SZ\" Value=\"{TOOLSETDIR}\"/><Set Name=\"Runtime\" Type=\"REG_SZ\" Value=\"{RUNTIMEDIR}\"/>") + "</Install>"
                + "<Uninstall>" + Reg("<Remove Name=\"Dir\"/>") + "</Uninstall></Component>";
        }

        private string Optional(string name)
        {
            // There is no Install section, so a test marks these as installed by writing the
            // registry value itself.
            return "<Component Name=\"" + name + "\">"
                + "<InstallCheck>" + Reg("<Check Name=\"" + name + "\" Type=\"REG_SZ\" Value=\"1\"/>") + "</InstallCheck>"
                + "<Uninstall>" + Reg("<Remove Name=\"" + name + "\"/>") + "</Uninstall></Component>";
        }

        private static List<string> Messages(Toolset toolset)
        {
            List<string> messages = new List<string>();
            // Only messages raised after this call are captured.
            toolset.MessageAvailable += (sender, e) => messages.Add(e.Message);
            return messages;
        }

        [Fact]
        public void LoadFromReadsManifestAndRejectsBadFolders()
        {
            // Component C has no IsDefault, and it is expected to be optional just like B with
            // "false".
            Toolset toolset = Load(Dir, "<Name>Sample</Name><Version>2.1</Version><Revision>5</Revision><Components>"
                + "<Component Name=\"A\" IsDefault=\"true\"/><Component Name=\"B\" IsDefault=\"false\"/><Component Name=\"C\"/>"
                + "</Components><Tools><Tool Name=\"T1\"/><Tool Name=\"T2\"/></Tools>");

            Assert.Equal("Sample", toolset.Name);
            Assert.Equal("2.1", toolset.Version);
            Assert.Equal("5", toolset.Revision);
            Assert.Equal(Path.GetFullPath(Dir), toolset.DirectoryPath);
            Assert.Equal(new[] { "A" }, toolset.DefaultComponents.Select(c => c.Name));
            Assert.Equal(new[] { "B", "C" }, toolset.OptionalComponents.Select(c => c.Name));
            Assert.Equal(new[] { "T1", "T2" }, toolset.Tools.Select(t => t.Name));

            // A missing folder returns null, and so does an IsDefault value other than true or
            // false.
            Assert.Null(Toolset.LoadFrom(Path.Combine(Dir, "missing")));
            Assert.Null(Load(Dir, "<Components><Component Name=\"A\" IsDefault=\"yes\"/></Components>"));
        }

        [Fact]
        public void MakeCurrentInstallsDefaultComponents()
        {
            Toolset toolset = LoadComponents(Core());
            List<string> messages = Messages(toolset);
            ToolsetComponent core = toolset.DefaultComponents.Single();
            Assert.False(core.IsInstalled);

            toolset.MakeCurrent();

            Assert.True(core.IsInstalled);
            // {RUNTIMEDIR} must be expanded and not written as is.
            Assert.DoesNotContain("{", (string)RegValue("Runtime"));
            // The environment variable is expected to be set before the component is installed.
            Assert.Equal(new[] { "Setting BREWMP_TOOLSET environment variable.", "Installing component \"Core\"." }, messages);
        }

        [Fact]
        public void DisableUninstallsInstalledOptionalThenDefaultComponents()
        {
            Toolset toolset = LoadComponents(Core() + Optional("Opt1") + Optional("Opt2"));
            toolset.MakeCurrent();
            // Only Opt1 is marked as installed, so Opt2 must produce no uninstall message.
            Registry.CurrentUser.CreateSubKey(Key).SetValue("Opt1", "1");
            List<string> messages = Messages(toolset);

            toolset.Disable();

            Assert.Null(RegValue("Opt1"));
            Assert.Null(RegValue("Dir"));
            // Installed optional components are expected to go first, then default ones, then the
            // environment variable.
            Assert.Equal(new[] { "Uninstalling optional component \"Opt1\"", "Uninstalling non-optional component \"Core\"", "Removing BREWMP_TOOLSET environment variable." }, messages);
        }

        [Fact]
        public void RemoveRunsUninstallerAndDeletesFolder()
        {
            Toolset toolset = LoadComponents(Core());
            string record = Dir + ".ran";
            string uninstaller = Path.Combine(Dir, "RemoveThisToolset.exe");
            // A shell script under the uninstaller's file name records its arguments. Remove is
            // expected to run it with /S before deleting the folder.
            File.WriteAllText(uninstaller, "#!/bin/sh\necho \"$@\" > '" + record + "'\n");
            // Without the execute bit the script could not be started.
            Process.Start("chmod", "+x " + uninstaller).WaitForExit();
            try
            {
                toolset.Remove();

                Assert.Equal("/S", File.ReadAllText(record).Trim());
                Assert.False(Directory.Exists(Dir));
            }
            finally
            {
                // The record sits beside Dir rather than inside it, so it survives the folder's
                // deletion and is removed here.
                File.Delete(record);
            }
        }

        [Fact]
        public void ComponentReportsItsState()
        {
            // Full's InstallCheck holds Fail, so it reports false rather than null. Its Uninstall
            // section makes CanUninstall true. Its first CheckExeRunning supplies the exe and the
            // ref outputs.
            Toolset toolset = LoadComponents("<Component Name=\"Plain\"/><Component Name=\"Full\">"
                + "<InstallCheck><Fail/></InstallCheck><Uninstall><Fail/></Uninstall><CheckIfRunning>"
                + "<CheckExeRunning Name=\"tool.exe\" Description=\"Tool\" pluginRoot=\"HKCU\" pluginKey=\"Software\\Tool\"/>"
                + "<CheckExeRunning Name=\"other.exe\"/></CheckIfRunning></Component>");
            ToolsetComponent plain = toolset.OptionalComponents.First();
            ToolsetComponent full = toolset.OptionalComponents.Last();
            string description = null, pluginRoot = null, pluginKey = null;

            // Plain has no InstallCheck, Uninstall or CheckIfRunning sections, which give null,
            // false and null.
            Assert.Null(plain.IsInstalled);
            Assert.False(plain.CanUninstall);
            Assert.Null(plain.ExeToCheckIfRunning(ref description, ref pluginRoot, ref pluginKey));
            Assert.False(full.IsInstalled);
            Assert.True(full.CanUninstall);
            // Only the first CheckExeRunning is returned, and other.exe is not.
            Assert.Equal("tool.exe", full.ExeToCheckIfRunning(ref description, ref pluginRoot, ref pluginKey));
            Assert.Equal(new[] { "Tool", "HKCU", "Software\\Tool" }, new[] { description, pluginRoot, pluginKey });
        }

        [Fact]
        public void ToolsetsInFoldersDifferingOnlyInCaseAreEqualAndHashAlike()
        {
            // The two folders differ only in case. On a case-sensitive file system they are
            // distinct, yet the toolsets are expected to be equal and to hash alike.
            Toolset upper = Load(Path.Combine(Dir, "Case"), "");
            Toolset lower = Load(Path.Combine(Dir, "case"), "");

            Assert.Equal(upper, lower);
            Assert.Equal(upper.GetHashCode(), lower.GetHashCode());
        }
    }
}
