/*
 * Runs a single cmdlet type by registering it under a name in an empty session state. It opens a
 * new runspace for that one command and invokes it with optional parameters. Results and an error
 * code come back together in a cmdletRet. Exceptions thrown by Invoke become error codes, and
 * non-terminating errors are flagged too.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation.Runspaces;
using System.Collections;
using System.Management.Automation;

namespace HyperVBackup
{
    class ScvmmHandle
    {
        /// <summary>
        /// The code stays Fs_OK only when Invoke returns with no recorded errors. retData stays
        /// null whenever Invoke throws. Parameters may be null; otherwise each entry becomes a
        /// named parameter.
        /// </summary>
        public static cmdletRet RunCommend(string name, Type implementType, IDictionary parameters)
        {
            // Create() yields an empty session state, so the registered cmdlet is the only command
            // this runspace knows.
            InitialSessionState initial = InitialSessionState.Create();
            SessionStateCmdletEntry entry = new SessionStateCmdletEntry(name, implementType, null);
            initial.Commands.Add(entry);
            cmdletRet ret = new cmdletRet();
            ret.error_code = FsSCVMMErrorCode.Fs_OK;
            ret.retData = null;
            using (Runspace space = RunspaceFactory.CreateRunspace(initial))
            {
                space.Open();
                using (PowerShell power_shell = PowerShell.Create())
                {
                    power_shell.Runspace = space;
                    power_shell.AddCommand(name);
                    if (parameters != null)
                    {
                        power_shell.AddParameters(parameters);
                    }
                    // Catches run most specific first; any exception not matched earlier maps to
                    // Fs_FALIURE. Exceptions from Open, AddCommand or AddParameters occur outside
                    // this try and reach the caller.
                    try
                    {
                        ret.retData = power_shell.Invoke();
                        // A cmdlet's non-terminating errors do not throw; they are only recorded.
                        if (power_shell.HadErrors)
                        {
                            ret.error_code = FsSCVMMErrorCode.Fs_CMDLET_INVOCATION;
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        ret.error_code = FsSCVMMErrorCode.Fs_INVALID_OPERATION;
                    }
                    catch (ParameterBindingException)
                    {
                        ret.error_code = FsSCVMMErrorCode.Fs_RARAMETER_ERROR;
                    }
                    catch (CmdletInvocationException)
                    {
                        ret.error_code = FsSCVMMErrorCode.Fs_CMDLET_INVOCATION;
                    }
                    catch (Exception)
                    {
                        ret.error_code = FsSCVMMErrorCode.Fs_FALIURE;
                    }
                }
                // The using blocks still dispose the runspace and the PowerShell instance if an
                // exception escapes before this line.
                space.Close();
            }
            return ret;
        }
    }
}
