/*
 * Reads a Registry element from manifest XML into a hive, a key path, an optional error message
 * and a list of child actions, then applies those actions to one registry key. Execute first
 * substitutes keywords into the key path and picks the hive. It then scans the actions to decide
 * whether the key is created for writing or only opened. When the key is missing and no action
 * needs it, Execute returns quietly; otherwise a missing key raises ToolsetInstructionException.
 * The actions then run in list order against the same open key, which is disposed afterwards.
 */
using System;
using System.Xml.XPath;
using System.Collections.Generic;
using Microsoft.Win32;

namespace ToolsetManagement.Core
{
    public class RegistryInstruction : IToolsetInstruction
    {
        /// <summary>
        /// Short hive names; the XML Root attribute must spell one of these exactly, since FromXml
        /// passes it to Enum.Parse, which is case-sensitive.
        /// </summary>
        public enum RegistryRoot
        {
            HKCR,
            HKCC,
            HKCU,
            HKDD,
            HKLM,
            HKPD,
            HKU
        }

        public const string XmlTag = "Registry";
        public string Name
        {
            get { return XmlTag; }
        }
        public RegistryRoot Root { get; set; }
        public string Key { get; set; }
        /// <summary>
        /// Optional format string used when a required key is missing; a {0} in it is filled with
        /// the unexpanded Key, not the expanded one.
        /// </summary>
        public string ErrMsg { get; set; }
        /// <summary>
        /// Filled only by FromXml, in document order; Execute runs the actions in that same order.
        /// </summary>
        private List<RegistryAction> _actions = new List<RegistryAction>();

        public RegistryInstruction()
        {
        }

        public static RegistryInstruction FromXml(XPathNavigator nav)
        {
            RegistryInstruction instr = null;
            if (nav.LocalName == XmlTag)
            {
                instr = new RegistryInstruction();

                string attrVal = nav.GetAttribute("Root", "");
                if (string.IsNullOrEmpty(attrVal))
                {
                    throw new ApplicationException(string.Format("Registry instructions must include Root.\n{0}", nav.OuterXml));
                }
                try
                {
                    // A value that names no member, such as HKEY_LOCAL_MACHINE, makes Enum.Parse
                    // throw, and the exception is rewrapped so the message carries the offending
                    // XML.
                    instr.Root = (RegistryRoot)Enum.Parse(typeof(RegistryRoot), attrVal);
                }
                catch (Exception ex)
                {
                    string msg = string.Format("Unable to parse Root value \"{0}\".\n{1}", attrVal, nav.OuterXml);
                    throw new ApplicationException(msg, ex);
                }

                attrVal = nav.GetAttribute("Key", "");
                if (string.IsNullOrEmpty(attrVal))
                {
                    throw new ApplicationException(string.Format("Registry instructions must include Key.\n{0}", nav.OuterXml));
                }
                instr.Key = attrVal;

                // Children for which RegistryAction.FromXml returns null are skipped rather than
                // rejected.
                foreach (XPathNavigator nvg in nav.SelectChildren(XPathNodeType.Element))
                {
                    RegistryAction action = RegistryAction.FromXml(nvg);
                    if (action != null)
                    {
                        instr._actions.Add(action);
                    }
                }
            }
            // A missing attribute yields an empty string, which Execute treats as no custom
            // message.
            instr.ErrMsg = nav.GetAttribute("ErrMsg", "");
            return instr;
        }

        public void Execute(Dictionary<string, string> keywords)
        {
            // Each keyword is replaced everywhere it occurs, in dictionary enumeration order; Key
            // itself stays unexpanded for error messages.
            string expandedKey = Key;
            foreach (string key in keywords.Keys)
            {
                expandedKey = expandedKey.Replace(key, keywords[key]);
            }
            RegistryKey rkBase = null;
            switch (Root)
            {
                case RegistryRoot.HKCC:
                    rkBase = Registry.CurrentConfig;
                    break;
                case RegistryRoot.HKCR:
                    rkBase = Registry.ClassesRoot;
                    break;
                case RegistryRoot.HKCU:
                    rkBase = Registry.CurrentUser;
                    break;
                case RegistryRoot.HKLM:
                    rkBase = Registry.LocalMachine;
                    break;
                // HKDD and HKPD both open the performance-data hive.
                case RegistryRoot.HKDD:
                case RegistryRoot.HKPD:
                    rkBase = Registry.PerformanceData;
                    break;
                case RegistryRoot.HKU:
                    rkBase = Registry.Users;
                    break;
            }

            RegistryKey rk = null;

            bool needsWriteAccess = false;
            bool mustExist = false;
            // One Set action makes the key be created with write access, and one CheckIfExists
            // action makes its absence an error; other action kinds leave both flags false.
            foreach (RegistryAction action in _actions)
            {
                if (action.ActionToPerform == RegistryAction.Operation.Set)
                {
                    needsWriteAccess = true;
                }
                else if (action.ActionToPerform == RegistryAction.Operation.CheckIfExists)
                {
                    mustExist = true;
                }
            }
            try
            {
                if (needsWriteAccess)
                {
                    // CreateSubKey opens the key if present and otherwise creates it along with
                    // any missing parent keys.
                    rk = rkBase.CreateSubKey(expandedKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
                }
                else
                {
                    // OpenSubKey returns null for a missing key instead of throwing, while access
                    // failures such as being denied full control throw and are wrapped below.
                    rk = rkBase.OpenSubKey(expandedKey, RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.FullControl);
                }
            }
            catch (Exception ex)
            {
                string msg = string.Format("Unable to open registry key {0} \"{1}\".", Root.ToString(), expandedKey);
                // Both the raw and expanded key are recorded, so ToString shows what the
                // substitution produced.
                ToolsetInstructionException newEx = new ToolsetInstructionException(msg, ex);
                newEx.Parameters.Add("Name", Name);
                newEx.Parameters.Add("Root", Root.ToString());
                newEx.Parameters.Add("Key", Key);
                newEx.Parameters.Add("ExpandedKey", expandedKey);
                throw newEx;
            }

            if (rk == null)
            {
                // With neither a Set nor a CheckIfExists action, a missing key is not an error and
                // no action runs.
                if (needsWriteAccess || mustExist)
                {
                    if (string.IsNullOrEmpty(ErrMsg))
                    {
                        throw new ToolsetInstructionException(string.Format("Registry key \"{0}\" does not exist.", Key));
                    }
                    else
                    {
                        throw new ToolsetInstructionException(string.Format(ErrMsg, Key));
                    }
                }
                return;
            }

            // Disposing rk closes the subkey handle after all actions; the hive base key is not
            // disposed.
            using (rk)
            {
                foreach (RegistryAction action in _actions)
                {
                    action.Execute(rk, keywords);
                }
            }
        }
    }
}
