/*
 * Reads an Exec element into a program to launch, with an optional path, working directory,
 * arguments and silent flag, and runs it to completion. Execute replaces keywords in every field,
 * builds a ProcessStartInfo, starts the process and blocks until it exits. Any failure to start or
 * wait is wrapped in a ToolsetInstructionException listing both the raw and the expanded fields.
 * The program's exit code is not examined.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using System.Diagnostics;
using System.IO;

namespace ToolsetManagement.Core
{
    public class ExecInstruction : IToolsetInstruction
    {
        public const string XmlTag = "Exec";

        public string Name
        {
            get { return XmlTag; }
        }

        public string Program { get; set; }

        public string Path { get; set; }

        public string WorkingDirectory { get; set; }

        public string Arguments { get; set; }

        public string Silent { get; set; }

        public ExecInstruction() { }

        /// <summary>
        /// Create an ExecInstruction from an XML Node.
        /// </summary>
        public static ExecInstruction FromXml(XPathNavigator nav)
        {
            ExecInstruction instruction = null;
            if (nav.LocalName == XmlTag)
            {
                instruction = new ExecInstruction();
                String program = nav.GetAttribute("Program", "");
                // Program is the only required attribute. Rejecting an empty one at load time lets
                // Execute call Replace on it without a null check.
                if (String.IsNullOrEmpty(program))
                {
                    throw new ApplicationException(String.Format("Exec must specify a program.\n{0}", nav.OuterXml));
                }
                else
                {
                    instruction.Program = program;
                }
                String path = nav.GetAttribute("Path", "");
                if (!String.IsNullOrEmpty(path))
                {
                    instruction.Path = path;
                }
                String workingDirectory = nav.GetAttribute("WorkingDirectory", "");
                if(!String.IsNullOrEmpty(workingDirectory))
                {
                    instruction.WorkingDirectory = workingDirectory;
                }
                String arguments = nav.GetAttribute("Arguments", "");
                if (!String.IsNullOrEmpty(arguments))
                {
                    instruction.Arguments = arguments;
                }
                String isSilent = nav.GetAttribute("Silent", "");
                if (!String.IsNullOrEmpty(isSilent))
                {
                    instruction.Silent = isSilent;
                }
            }
            return instruction;
        }

        /// <summary>
        /// Execute the instruction to execute a program.
        /// </summary>
        public void Execute(Dictionary<string, string> keywords)
        {
            string program = Program;
            string path = Path;
            string workingDirectory = WorkingDirectory;
            string arguments = Arguments;
            string isSilent = Silent;
            // Keywords are replaced as plain substrings, one key after another, in all five
            // fields; optional fields left null are skipped.
            foreach (var key in keywords.Keys)
            {
                program = program.Replace(key, keywords[key]);
                if (!String.IsNullOrEmpty(path))
                {
                    path = path.Replace(key, keywords[key]);
                }
                if (!String.IsNullOrEmpty(workingDirectory))
                {
                    workingDirectory = workingDirectory.Replace(key, keywords[key]);
                }
                if (!String.IsNullOrEmpty(arguments))
                {
                    arguments = arguments.Replace(key, keywords[key]);
                }
                if (!String.IsNullOrEmpty(isSilent))
                {
                    isSilent = isSilent.Replace(key, keywords[key]);
                }
            }
            try
            {
                String programFull = program;
                // Path.Combine joins folder and file: Path "C:\Tools" and Program "setup.exe" give
                // "C:\Tools\setup.exe". A rooted Program is used as is, because Combine then
                // ignores the path.
                if (!String.IsNullOrEmpty(path))
                {
                    programFull = System.IO.Path.Combine(path, program);
                }
                ProcessStartInfo psi = new ProcessStartInfo(programFull);
                if (!String.IsNullOrEmpty(arguments))
                {
                    psi.Arguments = arguments;
                }
                if (!String.IsNullOrEmpty(workingDirectory))
                {
                    psi.WorkingDirectory = workingDirectory;
                }
                // The flag is compared case-insensitively, so "True" and "TRUE" enable silent
                // mode; any other text leaves the default start settings.
                if (!String.IsNullOrEmpty(isSilent) && (isSilent.ToLower() == "true"))
                {
                    // Redirecting output requires UseShellExecute to be false, so these settings
                    // have to change together.
                    psi.UseShellExecute = false;
                    psi.CreateNoWindow = true;
                    psi.WindowStyle = ProcessWindowStyle.Hidden;
                    // Output is redirected to hide it, and read and dropped once the program has
                    // started, so a program that writes more than the pipe buffer cannot block.
                    psi.RedirectStandardError = true;
                    psi.RedirectStandardOutput = true;
                }
                using (Process proc = Process.Start(psi))
                {
                    // Asynchronous reads start only when the streams were redirected, since
                    // BeginOutputReadLine on an unredirected process throws
                    // InvalidOperationException.
                    if (psi.RedirectStandardOutput)
                    {
                        proc.BeginOutputReadLine();
                        proc.BeginErrorReadLine();
                    }
                    // WaitForExit has no timeout, so the instruction, and the run it belongs to,
                    // waits as long as the program runs.
                    proc.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                // The message shows the unexpanded Program, while the Expanded entries in
                // Parameters show what was actually passed to the process.
                string message = String.Format("Error while executing program \"{0}\"", Program);
                throw new ToolsetInstructionException(message, ex) { Parameters = { { "Name", Name }, { "Program", Program }, { "Path", Path }, { "WorkingDirectory", WorkingDirectory }, { "Arguments", Arguments }, { "ExpandedProgram", program }, { "ExpandedPath", path }, { "ExpandedWorkingDirectory", workingDirectory }, { "ExpandedArguments", arguments } } };
            }
        }
    }
}
