/*
 * Reads an Environment element into a Check, Set or Remove action on one machine-level environment
 * variable and carries it out. FromXml validates the attributes up front, so Execute can rely on a
 * name and, for Check and Set, a value. At run time both name and value have keywords replaced
 * first. Every failure is reported as a ToolsetInstructionException carrying the unexpanded
 * attributes.
 */
using System;
using System.Collections.Generic;
using System.Xml.XPath;

namespace ToolsetManagement.Core
{
    public class EnvironmentInstruction : IToolsetInstruction
    {   
        public const string XmlTag = "Environment";
        
        public enum EnvironmentAction 
        { 
            Check, 
            Set,
            Remove,
        };

        #region IToolsetInstruction Members

        public string Name
        {
            get
            {
                return XmlTag;
            }
        }

        #endregion

        public EnvironmentAction Action { get; private set; }
        public string EnvVarName { get; private set; }
        public string Value { get; private set; }

        public EnvironmentInstruction()
        {
        }

        public EnvironmentInstruction(EnvironmentAction action, string name)
            : this()
        {
            Action = action;
            EnvVarName = name;
        }

        public EnvironmentInstruction(EnvironmentAction action, string name, string value)
            : this(action, name)
        {
            Value = value;
        }

        /// <summary>
        /// Create an EnvironmentInstruction from an XML Node.
        /// </summary>
        public static EnvironmentInstruction FromXml(XPathNavigator nav)
        {
            EnvironmentInstruction env = null;
            if (nav.LocalName == XmlTag)
            {
                env = new EnvironmentInstruction();
                String action = nav.GetAttribute("Action", "");
                if (String.IsNullOrEmpty(action))
                {
                    throw new ApplicationException(String.Format("Environment instruction must have an action.\n{0}", nav.OuterXml));
                }
                try
                {
                    // The action is matched case-insensitively, so "set", "Set" and "SET" all give
                    // Set. Unparseable text is wrapped into an ApplicationException naming it.
                    env.Action = (EnvironmentAction)Enum.Parse(typeof(EnvironmentAction), action, true);
                }
                catch (Exception ex)
                {
                    throw new ApplicationException(String.Format("Unable to parse action \"{0}\"", action), ex);
                }
                String name = nav.GetAttribute("Name", "");
                if (String.IsNullOrEmpty(name))
                {
                    throw new ApplicationException(String.Format("Environment instruction must have a name.\n{0}", nav.OuterXml));
                }
                env.EnvVarName = name;
                String value = nav.GetAttribute("Value", "");
                // Remove is the only action that may leave out Value; Check and Set without one
                // are rejected at load time.
                if (String.IsNullOrEmpty(value) && env.Action != EnvironmentAction.Remove)
                {
                    throw new ApplicationException(String.Format("Environment Action of \"{0}\" must include a Value", env.Action.ToString()));
                }
                if (!String.IsNullOrEmpty(value))
                {
                    env.Value = value;
                }
            }
            return env;
        }

        /// <summary>
        /// Execute the instruction to Check, Set, or Remove a system environment variable.
        /// </summary>
        public void Execute(Dictionary<string, string> keywords)
        {
            String name = EnvVarName;
            string value = Value;
            // Each keyword is a plain substring replaced in turn. With keywords {"$ROOT$":
            // "C:\Tools"}, the value "$ROOT$\bin" becomes "C:\Tools\bin". Text inserted by one key
            // can be rewritten by a later key.
            foreach (var key in keywords.Keys)
            {
                name = name.Replace(key, keywords[key]);
                if (!String.IsNullOrEmpty(value))
                {
                    value = value.Replace(key, keywords[key]);
                }
            }
            switch (Action)
            {
                case EnvironmentAction.Check:
                {
                    Check(name, value);
                    break;
                }
                case EnvironmentAction.Set:
                {
                    Set(name, value);
                    break;
                }
                case EnvironmentAction.Remove:
                {
                    Remove(name);
                    break;
                }
                // Only the three named actions do anything; any other numeric value of the enum
                // passes silently.
                default:
                {
                    break;
                }
            }
        }

        private void Check(string name, string value)
        {
            String actual = String.Empty;
            try
            {
                // The Machine target reads the system-wide variable, not this process's copy, so a
                // machine-level Set earlier in the same run is seen here.
                actual = Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.Machine);
            }
            catch(Exception ex)
            {
                throw new ToolsetInstructionException("Unable to get environment variable.", ex) { Parameters = { { "Name", Name }, { "Action", Action.ToString() }, { "EnvVarName", EnvVarName }, { "Value", Value } } };
            }
            // The comparison is ordinal and case-sensitive. A missing variable gives null, which
            // matches only a null expected value; otherwise the message shows an empty "found".
            if (actual != value)
            {
                string message = String.Format("Environment variable does not match. Need \"{0}\" but found \"{1}\"", value, actual);
                throw new ToolsetInstructionException(message) { Parameters = { { "Name", Name }, { "Action", Action.ToString() }, { "EnvVarName", EnvVarName }, { "Value", Value } } };
            }
        }

        private void Set(string name, string value)
        {
            try 
            {
                // Writing the Machine target changes the system-wide setting, not this process's
                // environment, and needs rights to do so. Any failure, such as denied permission,
                // becomes a ToolsetInstructionException.
                Environment.SetEnvironmentVariable(name, value, EnvironmentVariableTarget.Machine);
            }
            catch (Exception ex)
            {
                throw new ToolsetInstructionException("Unable to set environment variable.", ex) { Parameters = { { "Name", Name }, { "Action", Action.ToString() }, { "EnvVarName", EnvVarName }, { "Value", Value } } };
            }
        }

        private void Remove(string name)
        {
            try
            {
                // Passing null as the value deletes the variable. Value is left out of the error
                // parameters because Remove may have none.
                Environment.SetEnvironmentVariable(name, null, EnvironmentVariableTarget.Machine);
            }
            catch (Exception ex)
            {
                throw new ToolsetInstructionException("Unable to remove environment variable.", ex) { Parameters = { { "Name", Name }, { "Action", Action.ToString() }, { "EnvVarName", EnvVarName } } };
            }
        }
    }
}
