/*
 * Console entry point that loads a toolset from the folder in the first argument and can run one
 * job on it. The job is current, disable or remove. It then prints the toolset's name, version and
 * revision and lists its default components, optional components and tools. Exit code 2 means bad
 * usage or an unknown job. Exit code 1 means the load failed or an instruction failed. Exit code 0
 * means success.
 */
using System;
using ToolsetManagement.Core;

namespace Example
{
    /// <summary>
    /// Lists the toolset in the folder given as the first argument; a second argument of
    /// current, disable or remove runs that job.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no folder argument, print usage and exit with 2, the same code used for an
            // unknown job.
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: Example.exe <toolset folder> [current|disable|remove]");
                return 2;
            }
            Toolset toolset = Toolset.LoadFrom(args[0]);
            // LoadFrom reports a missing folder or a bad manifest by returning null rather than
            // throwing.
            if (toolset == null)
            {
                Console.WriteLine("Unable to load a toolset from \"{0}\".", args[0]);
                return 1;
            }
            if (args.Length > 1)
            {
                // Subscribed only when a job runs, so that job's progress messages reach the
                // console.
                toolset.MessageAvailable += (sender, e) => Console.WriteLine(e.Message);
                try
                {
                    switch (args[1])
                    {
                        case "current":
                            toolset.MakeCurrent();
                            break;
                        case "disable":
                            toolset.Disable();
                            break;
                        case "remove":
                            toolset.Remove();
                            // Remove exits at once and skips the listing, since the toolset folder
                            // is deleted.
                            return 0;
                        default:
                            Console.WriteLine("Unknown job \"{0}\".", args[1]);
                            return 2;
                    }
                }
                catch (ToolsetInstructionException ex)
                {
                    // ToString is printed rather than Message because it carries the instruction's
                    // details as well as the stack. Other exception types are not caught here.
                    Console.WriteLine(ex.ToString());
                    return 1;
                }
            }
            // After current or disable, this listing shows the installed state as it stands after
            // the job.
            Console.WriteLine("Toolset {0}, version {1}, revision {2}", toolset.Name, toolset.Version, toolset.Revision);
            foreach (ToolsetComponent component in toolset.DefaultComponents)
            {
                Console.WriteLine("  component {0}: default, installed {1}", component.Name, component.IsInstalled);
            }
            foreach (ToolsetComponent component in toolset.OptionalComponents)
            {
                Console.WriteLine("  component {0}: optional, installed {1}", component.Name, component.IsInstalled);
            }
            foreach (ToolsetTool tool in toolset.Tools)
            {
                Console.WriteLine("  tool {0}", tool.Name);
            }
            return 0;
        }
    }
}
