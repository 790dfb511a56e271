/*
 * Represents one toolset directory whose manifest.xml lists components and tools, and switches the
 * machine between toolsets through the machine-level BREWMP_TOOLSET environment variable. LoadFrom
 * sets DirectoryPath and Name before parsing the manifest, because each component is built with
 * keywords derived from DirectoryPath. MakeCurrent writes the variable and installs the default
 * components. Disable uninstalls the installed optional components, then all default ones, then
 * clears the variable. Remove calls Disable, runs an optional uninstaller and deletes the
 * directory, and progress text is reported through MessageAvailable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml.XPath;
using System.IO;
using System.Runtime.InteropServices;
using Common.FileSystemUtilities;


namespace ToolsetManagement.Core
{
    public class Toolset
    {
        /// <summary>
        /// Parsed manifest; it is null when loading failed, which makes the XPathNavigator property
        /// return null.
        /// </summary>
        private XPathDocument _toolsetMetaData;

        public string DirectoryPath { get; private set; }
        public string Name { get; private set; }
        public string Version { get; private set; }
        public string Revision { get; private set; }

        private List<ToolsetComponent> _defaultComponents = new List<ToolsetComponent>();
        public IEnumerable<ToolsetComponent> DefaultComponents
        {
            get
            {
                // ToArray hands out a snapshot, so callers cannot change the component lists,
                // whereas Tools returns the live list.
                return _defaultComponents.ToArray();
            }
        }
        private List<ToolsetComponent> _optionalComponents = new List<ToolsetComponent>();
        public IEnumerable<ToolsetComponent> OptionalComponents
        {
            get
            {
                return _optionalComponents.ToArray();
            }
        }
        private List<ToolsetTool> _tools = new List<ToolsetTool>();
        public List<ToolsetTool> Tools
        {
            get { return _tools; }
        }

        public XPathNavigator XPathNavigator
        {
            get
            {
                if (_toolsetMetaData != null)
                {
                    return _toolsetMetaData.CreateNavigator();
                }
                return null;
            }
        }

        public event EventHandler<GenericMessageEventArgs> MessageAvailable;

        private Toolset()
        {
        }

        public static Toolset LoadFrom(string path)
        {
            Toolset toolset = new Toolset();
            // A missing directory yields null rather than an exception, and so does a manifest
            // that cannot be loaded.
            if (!Directory.Exists(path))
            {
                return null;
            }
            // DirectoryPath must be set before LoadMetaData runs, since MakeKeywords puts it into
            // {TOOLSETDIR} for every component.
            toolset.DirectoryPath = FileSystem.ResolvePath(path);
            DirectoryInfo di = new DirectoryInfo(path);
            // The folder name is only a default; a Name element in the manifest overrides it.
            toolset.Name = di.Name;

            if (!toolset.LoadMetaData(Path.Combine(path, "manifest.xml")))
            {
                toolset = null;
            }
            return toolset;
        }

        private bool LoadMetaData(string path)
        {
            bool retVal = false;
            try
            {
                _toolsetMetaData = new XPathDocument(path);
                if (_toolsetMetaData != null)
                {
                    XPathNavigator nav = _toolsetMetaData.CreateNavigator();
                    // The document root must be a Toolset element; any other root leaves retVal
                    // false and the load fails.
                    XPathNavigator metaDataNav = nav.SelectSingleNode("Toolset");
                    if (metaDataNav != null)
                    {
                        retVal = true;
						// Name, Version and Revision are each optional; a missing element keeps
						// the folder name or leaves the value null.
						XPathNavigator nvg = metaDataNav.SelectSingleNode("Name");
						if (nvg != null)
						{
							Name = nvg.Value;
						}
						nvg = metaDataNav.SelectSingleNode("Version");
						if (nvg != null)
						{
							Version = nvg.Value;
						}
						nvg = metaDataNav.SelectSingleNode("Revision");
						if (nvg != null)
						{
							Revision = nvg.Value;
						}
						foreach (XPathNavigator nvgComponent in metaDataNav.Select("Components/Component"))
						{
							// Each component gets its own keyword dictionary; a null result is
							// skipped, and IsDefault sorts the rest into the two lists.
							ToolsetComponent component = ToolsetComponent.FromXml(nvgComponent, MakeKeywords());
							if (component != null)
							{
								if (component.IsDefault)
								{
									_defaultComponents.Add(component);
								}
								else
								{
									_optionalComponents.Add(component);
								}
							}
						}
						foreach (XPathNavigator nvgTools in metaDataNav.Select("Tools/Tool"))
						{
							ToolsetTool tool = ToolsetTool.FromXml(nvgTools);
							if (tool != null)
							{
								_tools.Add(tool);
							}
						}
					}
                }
            }
            catch
            {
                // Any exception from file access, XML parsing or a component's FromXml discards
                // the document and reports failure.
                _toolsetMetaData = null;
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// Builds the substitution table given to every instruction: {TOOLSETDIR} is the resolved
        /// toolset directory, and {RUNTIMEDIR} is the CLR runtime directory with any Framework64
        /// segment swapped for Framework, so it points at the Framework folder even in a 64-bit
        /// process.
        /// </summary>
        Dictionary<string, string> MakeKeywords()
        {
            Dictionary<string, string> keywords = new Dictionary<string, string>();
            keywords.Add("{TOOLSETDIR}", DirectoryPath);

			// Empty segments, including the one after the trailing backslash, are dropped, and
			// each kept segment gets a trailing backslash; e.g. C:\W\Framework64\vX\ becomes
			// C:\W\Framework\vX\.
			string[] FrameworkPath = System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory().Split('\\');
			string RuntimeDir = "";
			foreach (string sub in FrameworkPath)
			{				
				if (!sub.Equals(""))
				{
					if (!sub.Equals("Framework64"))
					{					
						RuntimeDir = RuntimeDir + sub + "\\";
					}
					else
					{
						RuntimeDir = RuntimeDir + "Framework\\";
					}
				}
			}
			keywords.Add("{RUNTIMEDIR}", RuntimeDir);
            return keywords;
        }

        public void MakeCurrent()
        {
            OnMessageAvailable("Setting BREWMP_TOOLSET environment variable.");
            // Machine scope makes the value persist for all users and needs rights to write the
            // machine environment; a failure here throws before any component is installed.
            Environment.SetEnvironmentVariable("BREWMP_TOOLSET", DirectoryPath, EnvironmentVariableTarget.Machine);
            // Components install in manifest order, and the first exception stops the rest.
            foreach (ToolsetComponent component in _defaultComponents)
            {
                OnMessageAvailable(string.Format("Installing component \"{0}\".", component.Name));
                component.Install();
            }
        }

        public void Disable()
        {
            foreach (ToolsetComponent component in _optionalComponents)
            {
                // IsInstalled is true only when the component has install checks and all of them
                // pass; components with no checks (null) or no uninstall steps are left alone.
                if (component.IsInstalled == true && component.CanUninstall)
                {
                    OnMessageAvailable(string.Format("Uninstalling optional component \"{0}\"", component.Name));
                    component.UnInstall();
                }
            }
            // Default components are uninstalled without any install check.
            foreach (ToolsetComponent component in _defaultComponents)
            {
                OnMessageAvailable(string.Format("Uninstalling non-optional component \"{0}\"", component.Name));
                component.UnInstall();
            }
            OnMessageAvailable("Removing BREWMP_TOOLSET environment variable.");
            // Passing null deletes the machine-level variable.
            Environment.SetEnvironmentVariable("BREWMP_TOOLSET", null, EnvironmentVariableTarget.Machine);
        }

        public void Remove()
        {
            OnMessageAvailable(string.Format("Removing toolset \"{0}\"", Name));
            Disable();
            OnMessageAvailable("All components have been removed.");
            string uninstaller = Path.Combine(DirectoryPath, "RemoveThisToolset.exe");
            // The uninstaller is optional; when present it runs with /S, and Remove blocks until
            // it exits.
            if (File.Exists(uninstaller))
            {
                OnMessageAvailable("Removing shortcuts.");
                ProcessStartInfo psi = new ProcessStartInfo(uninstaller);
                psi.Arguments = "/S";
                using (Process process = Process.Start(psi))
                {
                    process.WaitForExit();
                }
            }
            try
            {
                OnMessageAvailable("Deleting files.");
                // Errors while deleting the files are swallowed, so Remove reports no failure at
                // this last step.
                FileSystem.DeleteDirectory(DirectoryPath);
            }
            catch { }
        }

        public bool IsCurrent
        {
            get
            {
                // Only the machine-level value counts; a user or process value of the same name is
                // ignored.
                string toolsetEnvVar = Environment.GetEnvironmentVariable("BREWMP_TOOLSET", EnvironmentVariableTarget.Machine);
                if (string.IsNullOrEmpty(toolsetEnvVar))
                {
                    return false;
                }
                try
                {
                    DirectoryInfo curToolsetDir = new DirectoryInfo(toolsetEnvVar);
                    DirectoryInfo thisToolsetDir = new DirectoryInfo(this.DirectoryPath);
                    // FullName normalises relative paths and "." segments, and the comparison
                    // ignores case, like Equals.
                    if (curToolsetDir.FullName.ToLower() != thisToolsetDir.FullName.ToLower())
                    {
                        return false;
                    }
                }
                catch 
                {
                    // An invalid path in the variable counts as not current instead of throwing.
                    return false; 
                }
                return true;
            }
        }

        public override bool Equals(object obj)
        {
            if (obj is Toolset)
            {
                Toolset t = obj as Toolset;
                // Equality ignores case, and so does GetHashCode below.
                string tPath = t.DirectoryPath.ToLower();
                string ourPath = this.DirectoryPath.ToLower();
                return (tPath.Equals(ourPath));
            }
            return false;
        }

        public override int GetHashCode()
        {
            return this.DirectoryPath.ToLower().GetHashCode();
        }

        protected void OnMessageAvailable(string message)
        {
            // With no subscribers, the message is discarded.
            if (MessageAvailable != null)
            {
                MessageAvailable(this, new GenericMessageEventArgs(message));
            }
        }
    }
}
