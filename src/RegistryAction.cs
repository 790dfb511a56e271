using System;
using System.Collections.Generic;
using System.Xml.XPath;
using Microsoft.Win32;
using System.Text.RegularExpressions;

namespace ToolsetManagement.Core
{
    /// <summary>
    /// Defines an action that may occur on the registry of a target system. A collection of RegistryActions is then created with a RegistryInstruction.
    /// </summary>
    public class RegistryAction
    {
        /// <summary>
        /// Defines the action that should be performed on the registry key.
        /// </summary>
        public enum Operation
        {
            /// <summary>
            /// Check to see if the registry key is set to the specified value.
            /// </summary>
            Check,
            /// <summary>
            /// Set the registry key to the specified value.
            /// </summary>
            Set,
            /// <summary>
            /// Remove the registry key if it exists.
            /// </summary>
            Remove,
            /// <summary>
            /// Check to see if the registry key exists; a missing key is an error.
            /// </summary>
            CheckIfExists,
        };

        /// <summary>
        /// The name of the Registry key to perform the specified operation on. Keywords can be specified for replacement at run time.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Gets or sets the value to check against or to set. Keywords can be specified for replacement at run time.
        /// </summary>
        public object Value { get; set; }
        /// <summary>
        /// Gets or sets the format used when checking the value ("URI" compares the values as URIs).
        /// </summary>
        public object Format { get; set; }
        /// <summary>
        /// Get or sets the value of whether or not the check is case sensitive.
        /// Values are case sensitive unless identified as case insensitive in the xml file. 
        /// (e.g. CaseInsensitive=["true" or "True"]
        /// </summary>
        public object CaseInsensitive { get; set; }
        /// <summary>
        /// Defines the way the value is stored in the registry key.
        /// </summary>
        public RegistryValueKind ValueType { get; set; }
        /// <summary>
        /// Defines the operation that should be performed on the Registry.
        /// </summary>
        public Operation ActionToPerform { get; set; }

        public RegistryAction() { }

        /// <summary>
        /// Constructs a RegistryAction object using the XmlNavigator.
        /// </summary>
        public static RegistryAction FromXml(XPathNavigator nav)
        {
            RegistryAction action = null;
            try
            {
                // The element name selects the operation and is matched case sensitively, so only
                // "Check", "Set" or "Remove" are accepted.
                action = new RegistryAction();
                action.ActionToPerform = (Operation)Enum.Parse(typeof(Operation), nav.LocalName);
            }
            catch(Exception ex)
            {
                throw new ApplicationException(String.Format("Unable to parse registry action \"{0}\".\n{1}", nav.LocalName, nav.OuterXml), ex);
            }
            action.Name = nav.GetAttribute("Name", "");

            // check if "CaseInsensitive" attribute was provided in the xml file.
            action.CaseInsensitive = nav.GetAttribute("CaseInsensitive", "");

            String type = nav.GetAttribute("Type", "");
            if (String.IsNullOrEmpty(type))
            {
                if (action.ActionToPerform == Operation.Check || action.ActionToPerform == Operation.Set)
                {
                    throw new ApplicationException(String.Format("Registry \"{0}\" instructions must include Type.\n{1}", action.ActionToPerform.ToString(), nav.OuterXml));
                }
            }
            if (!String.IsNullOrEmpty(type))
            {
                // "Key" is literally being changed to "String" right now...
                if ((type != "REG_SZ") && (type != "Key"))
                {
                    throw new ApplicationException(String.Format("Uknown registry type \"{0}\"\n{1}", type, nav.OuterXml));
                }
                action.ValueType = RegistryValueKind.String;
            }
            String value = nav.GetAttribute("Value", "");
            // Check and Set require a non-empty Value; for Remove, Value stays null.
            if (String.IsNullOrEmpty(value))
            {
                if (action.ActionToPerform == Operation.Check || action.ActionToPerform == Operation.Set)
                {
                    throw new ApplicationException(String.Format("Registry \"{0}\" instructions must include Value.\n{1}", action.ActionToPerform.ToString(), nav.OuterXml));
                }
            }

            // The "Format" attribute selects how a Check compares values: "URI" compares them
            // as URIs, anything else or no format compares them as strings.
            String format = nav.GetAttribute("Format", "");
            if (!String.IsNullOrEmpty(format))
            {
                action.Format = format;
            }

            // Store Values
            if (!String.IsNullOrEmpty(value))
            {
                action.Value = value;
            }
            return action;
        }

        /// <summary>
        /// Executes the operation that has been specified.
        /// </summary>
        public void Execute(RegistryKey key, Dictionary<string, string> keywords)
        {
            switch (ActionToPerform)
            {
                case Operation.Check:
                {
                    Check(key, Name, Value, CaseInsensitive, Format, keywords);
                    break;
                }
                case Operation.Set:
                {
                    Set(key, Name, Value, ValueType, keywords);
                    break;
                }
                case Operation.Remove:
                {
                    Remove(key, Name, keywords);
                    break;
                }
                default:
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Checks to see if the value in the Registry matches the value specified.
        /// </summary>
        private void Check(RegistryKey key, string name, object value, object caseInsensitive, object format, Dictionary<string, string> keywords)
        {
            string expname = name;
            // Value is never null for Check and Set because FromXml requires it.
            string expvalue = value.ToString();
            foreach(KeyValuePair<string, string> kvp in keywords)
            {
                expname = expname.Replace(kvp.Key, kvp.Value);
                expvalue = expvalue.Replace(kvp.Key, kvp.Value);
            }
            // A missing registry value reads as an empty string, so it fails any check against a
            // non-empty Value.
            object val = key.GetValue(expname, String.Empty);
            bool ignoreCase = false;

            if (!String.IsNullOrEmpty(caseInsensitive.ToString()))
            {
                ignoreCase = bool.Parse(caseInsensitive.ToString());
            }

            // compared certain Format string setting(s) to proceed with special case comparison
            if ((format != null) && (format.ToString().ToUpper().Equals("URI")))
            {
                Uri uriValue = new Uri(expvalue);
                Uri uriKey;
                
                // check if it is not equal using Uri object equality check; a value that is no URI,
                // such as a missing one, does not match either
                if (!Uri.TryCreate(val.ToString(), UriKind.Absolute, out uriKey) || !uriValue.Equals(uriKey))
                {
                    string message = String.Format("Registry URI value does not match. Expected \"{0}\" but found \"{1}\"", expvalue, val.ToString());
                    throw new ToolsetInstructionException(message) { Parameters = { { "Name", Name }, { "Value", Value.ToString() }, { "Type", ValueType.ToString() }, { "Key", key.Name }, { "ExpandedName", expname }, { "ExpandedValue", expvalue } } };
                }
            }
            else if (String.Compare(expvalue, val.ToString(), ignoreCase) != 0)
            {
                string message = String.Format("Registry value does not match. Expected \"{0}\" but found \"{1}\"", expvalue, val.ToString());
                throw new ToolsetInstructionException(message) { Parameters = { { "Name", Name }, { "Value", Value.ToString() }, { "Type", ValueType.ToString() }, { "Key", key.Name }, { "ExpandedName", expname }, { "ExpandedValue", expvalue } } };
            }
        }

        /// <summary>
        /// Sets the value in the registry with the information provided.
        /// </summary>
        private void Set(RegistryKey key, string name, object value, RegistryValueKind valueKind, Dictionary<string, string> keywords)
        {
            string expname = name;
            string expvalue = value.ToString();
            foreach (KeyValuePair<string, string> kvp in keywords)
            {
                expname = expname.Replace(kvp.Key, kvp.Value);
                expvalue = expvalue.Replace(kvp.Key, kvp.Value);
            }
            try {
                key.SetValue(expname, expvalue, valueKind);
            }
            catch (Exception ex) {
                string message = String.Format("Unable to set registry key \"{0}\" value \"{1}\" to \"{2}\"", key.Name, expname, expvalue);
                throw new ToolsetInstructionException(message, ex) { Parameters = { { "Name", Name }, { "Value", Value.ToString() }, { "Type", ValueType.ToString() }, { "Key", key.Name }, { "ExpandedName", expname }, { "ExpandedValue", expvalue } } };
            }
        }

        /// <summary>
        /// Removes the value in the registry if it exists. (If not, no error is generated).
        /// </summary>
        private void Remove(RegistryKey key, string name, Dictionary<string, string> keywords)
        {
            string expname = name;
            foreach (KeyValuePair<string, string> kvp in keywords)
            {
                expname = expname.Replace(kvp.Key, kvp.Value);
            }
            // Matches are gathered first and deleted afterwards so the key is not changed while
            // its names are being listed.
            List<String> valuesToRemove = new List<string>();
            // Check Values Section of the Key
            // Only "*" is a wildcard; every other character of the name matches itself.
            string regex = "^"+Regex.Escape(expname).Replace("\\*", ".*")+"$";
            Regex r = new Regex(regex);
            try {
                foreach (string valueName in key.GetValueNames())
                {
                    Match m = r.Match(valueName);
                    if ((m != null) && (m.Success))
                    {
                        valuesToRemove.Add(valueName);
                    }
                }
            }
            catch (Exception ex) {
                string message = String.Format("Unable to access registry key \"{0}\" value \"{1}\".", key.Name, expname);
                throw new ToolsetInstructionException(message, ex) { Parameters = { { "Name", Name }, { "Key", key.Name }, { "ExpandedName", expname } } };
            }
            foreach (string valueName in valuesToRemove)
            {
                Object val = null;
                try {
                    val = key.GetValue(valueName);
                }
                catch (Exception ex)
                {
                    string message = String.Format("Unable to access registry key \"{0}\" value \"{1}\".", key.Name, expname);
                    throw new ToolsetInstructionException(message, ex) { Parameters = { { "Name", Name }, { "Key", key.Name }, { "ExpandedName", expname } } };
                }
                // Values that read as null are skipped, so a value already gone causes no error.
                if (val != null)
                {
                    try {
                        key.DeleteValue(valueName);
                    }
                    catch (Exception ex) {
                        string message = String.Format("Unable to delete registry key \"{0}\" value \"{1}\".", key.Name, valueName);
                        throw new ToolsetInstructionException(message, ex) { Parameters = { { "Name", Name }, { "Key", key.Name }, { "ExpandedName", valueName } } };
                    }
                }
            }
            // Check Subkeys
            valuesToRemove.Clear();
            try {
                foreach (string subkeyName in key.GetSubKeyNames())
                {
                    Match m = r.Match(subkeyName);
                    if ((m != null) && (m.Success))
                    {
                        valuesToRemove.Add(subkeyName);
                    }
                }
            }
            catch (Exception ex) {
                string message = String.Format("Unable to read registry key \"{0}\" value \"{1}\".", key.Name, expname);
                throw new ToolsetInstructionException(message, ex) { Parameters = { { "Name", Name }, { "Key", key.Name }, { "ExpandedName", expname } } };
            }
            foreach (string subkeyName in valuesToRemove)
            {
                Object val = null;
                try {
                    val = key.GetSubKeyNames();
                }
                catch (Exception ex) {
                    string message = String.Format("Unable to access registry key \"{0}\" value \"{1}\".", key.Name, expname);
                    throw new ToolsetInstructionException(message, ex) { Parameters = { { "Name", Name }, { "Key", key.Name }, { "ExpandedName", expname } } };
                }
                if (val != null)
                {
                    try {
                        // DeleteSubKey throws when the subkey has its own subkeys, which surfaces
                        // here as a ToolsetInstructionException.
                        key.DeleteSubKey(subkeyName);
                    }
                    catch (Exception ex) {
                        string message = String.Format("Unable to delete registry key \"{0}\" value \"{1}\".", key.Name, subkeyName);
                        throw new ToolsetInstructionException(message, ex) { Parameters = { { "Name", Name }, { "Key", key.Name }, { "ExpandedName", subkeyName } } };
                    }
                }
            }
        }
    }
}
