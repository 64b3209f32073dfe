/*
 * Holds one installation procedure of a requisit: the command line, its parameters, the accepted
 * exit codes, the application definition and the target architecture.
 */
using System.Collections.Generic;
using Drarotro.AutoUpdate.Core.Configuration;
using Drarotro.AutoUpdate.Core.Deploy;
using Drarotro.AutoUpdate.Engine.Deployment;

namespace Drarotro.AutoUpdate.Engine.Requisit
{
    class RequisitInstallationProcedure
    {
        string command;
        List<ExitCode> exitCodes;
        ApplicationDefinition appDefinition;

        public string Parameters { get; set; }
        public string Architecture { get; set; } = "";

        public string Command
        {
            get
            {
                return command;
            }
            set
            {
                command = value;
            }
        }

        public List<ExitCode> ExitCodes
        {
            set
            {
                exitCodes = value;
            }
            get
            {
                return exitCodes;
            }
        }

        public ApplicationDefinition AppDefinition
        {
            set
            {
                appDefinition = value;
            }
            get
            {
                return appDefinition;
            }
        }

        public RequisitInstallationProcedure(string CommandLine, string parameters, List<ExitCode> ExitCodes, ApplicationDefinition applicationDefinition, string Architecture)
        {
            Parameters = parameters;
            exitCodes = ExitCodes;
            appDefinition = applicationDefinition;
            // Variables in the command line are expanded once, here, against the application
            // definition. Setting Command later stores the value without expansion, and Parameters
            // is never expanded.
            command = DeployHelper.ExpandAllVariables(CommandLine, appDefinition);
            // Overwrites the empty-string default, so a null argument leaves Architecture null.
            this.Architecture = Architecture;
        }
    }
}
