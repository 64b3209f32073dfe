/*
 * Turns an ordered list of validation rows into a bulleted warning text. Consecutive rows joined
 * by BooleanCondition "AND" or "OR" form one group, and a row whose BooleanCondition is empty
 * closes its group. Each row tests its Condition against the registry through RegistryConfigUtils;
 * when a group ends satisfied, the Message of its last satisfied row is added as "- message".
 * Returns an empty string for no rows or no satisfied group.
 */
using Drarotro.Hesiod.Core.Utils;
using System;
using System.Data;

namespace Drarotro.AutoUpdate.Core.Configuration
{
    public static class FamilyValidationUtils
    {
        public static string GetValidationWarnings(DataRow[] validations)
        {
            string validationMessages = string.Empty;
            string boolCond = string.Empty;
            bool conditionIsValid = true;
            string message = string.Empty;
            // Evaluation short-circuits: after AND a row is tested only if the group holds so far,
            // after OR only if it does not yet hold. Example: rows KEYEXISTS k (AND) then
            // VALUEEXISTS k,v (empty) give "- " plus the second message when both hold, and
            // nothing when k is missing, since the second row is skipped.
            foreach (DataRow validation in validations)
            {
                // An empty boolCond means this row starts a new group: the previous group is
                // flushed if satisfied, then the state resets so the first row is always
                // evaluated.
                if (boolCond.Length == 0)
                {
                    if (message.Length > 0 && conditionIsValid)
                    {
                        if (validationMessages == string.Empty)
                        {
                            validationMessages = @"- " + message + Environment.NewLine;

                        }
                        else
                        {
                            // Later entries get an extra newline before them, so bullets are
                            // separated by a blank line.
                            validationMessages = validationMessages + Environment.NewLine + @"- " + message + Environment.NewLine;
                        }

                        message = string.Empty;
                    }

                    boolCond = "AND";
                    conditionIsValid = true;

                }


                // A BooleanCondition other than AND, OR or empty leaves the following row
                // unevaluated while keeping the current result.
                if ((boolCond.Equals("AND") && conditionIsValid) || (boolCond.Equals("OR") && !conditionIsValid))
                {
                    conditionIsValid = false;
                    // The outcome starts false; an empty Condition always passes, and unknown
                    // condition names fall through to RegistryConditionValidated with the whole
                    // row.
                    if (validation["Condition"].ToString().Equals(""))
                    {
                        message = validation["Message"].ToString();
                        conditionIsValid = true;
                    }
                    else if (validation["Condition"].ToString().Equals("KEYEXISTS"))
                    {
                        if (RegistryConfigUtils.RegistryKeyExists(validation["RegistryKey"].ToString()))
                        {
                            message = validation["Message"].ToString();
                            conditionIsValid = true;
                        }
                    }
                    else if (validation["Condition"].ToString().Equals("KEYDOESNOTEXIST"))
                    {
                        if (!RegistryConfigUtils.RegistryKeyExists(validation["RegistryKey"].ToString()))
                        {
                            message = validation["Message"].ToString();
                            conditionIsValid = true;
                        }
                    }
                    else if (validation["Condition"].ToString().Equals("VALUEEXISTS"))
                    {
                        if (RegistryConfigUtils.RegistryValueExists(validation["RegistryKey"].ToString(), validation["RegistryValue"].ToString()))
                        {
                            message = validation["Message"].ToString();
                            conditionIsValid = true;
                        }
                    }
                    else if (validation["Condition"].ToString().Equals("VALUEDOESNOTEXIST"))
                    {
                        if (!RegistryConfigUtils.RegistryValueExists(validation["RegistryKey"].ToString(), validation["RegistryValue"].ToString()))
                        {
                            message = validation["Message"].ToString();
                            conditionIsValid = true;
                        }
                    }
                    else if (RegistryConfigUtils.RegistryConditionValidated(validation))
                    {
                        message = validation["Message"].ToString();
                        conditionIsValid = true;
                    }
                }

                boolCond = validation["BooleanCondition"].ToString();
            }

            // The last group has no following row to trigger the flush inside the loop, so it is
            // flushed here.
            if (message.Length > 0 && conditionIsValid)
            {
                if ( validationMessages == string.Empty)
                {
                    validationMessages = @"- " + message + Environment.NewLine;

                }
                else
                {
                    validationMessages = validationMessages + Environment.NewLine + @"- " + message + Environment.NewLine;
                }
            }

            return validationMessages;
        }
    }

}
