/*
 * Base for requisite checks: each subclass supplies its method name, notify flag and OS filter
 * lists, and implements Validate and IssueWarnings. ExtendVariables hands a string to DeployHelper
 * for expanding environment variables.
 */
using Drarotro.AutoUpdate.Core.Deploy;

using System.Xml.Linq;

namespace Drarotro.AutoUpdate.Engine.Requisit
{
    internal abstract class RequisitTest
    {
        public abstract string Method { get; set; }
        public abstract bool Notify { get; set; }
        public abstract XElement OSIgnoreList { get; set; }
        public abstract XElement OSIncludeList { get; set; }
        public abstract bool Validate();
        public abstract bool IssueWarnings();
        public string ExtendVariables(string StringToExtend)
        {
            return DeployHelper.ExpandEnvironmentVariables(StringToExtend);
        }
    }
}
