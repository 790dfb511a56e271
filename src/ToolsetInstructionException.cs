/*
 * Exception raised when a toolset instruction fails, carrying named string parameters that
 * ToString appends after the message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ToolsetManagement.Core
{
    [Serializable]
    public class ToolsetInstructionException : ApplicationException
    {
        private Dictionary<string, string> _parameters = new Dictionary<string, string>();
        /// <summary>
        /// Callers add entries after construction; Add throws on a duplicate name.
        /// </summary>
        public IDictionary<string, string> Parameters
        {
            get { return _parameters; }
        }

        public ToolsetInstructionException() 
		{ 
        }
        public ToolsetInstructionException(string message) : base(message)
        {
        }
        public ToolsetInstructionException(string message, Exception inner) : base(message, inner) 
		{
		}
        protected ToolsetInstructionException(
          System.Runtime.Serialization.SerializationInfo info, 
          System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
        /// <summary>
        /// Produces the message followed by each parameter as ",Name=Value", e.g. a message then
        /// ",Root=HKLM,Key=X"; the stack trace and inner exception are not included.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(this.Message);
            foreach (KeyValuePair<string, string> kvp in _parameters)
            {
                sb.Append(",");
                sb.AppendFormat("{0}={1}", kvp.Key, kvp.Value);
            }
            return sb.ToString();
        }
    }
}
