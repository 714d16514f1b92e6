/*
 * Reads settings.ini from the assembly's folder, picks one of two release scripts and builds its
 * positional argument list, then runs that script repeatedly from a polling loop. LoadSettings
 * fills the shared fields (script path, parameters, interval, execution option) and must succeed
 * before RunLoop does anything else. RunLoop wakes every five seconds, and runs the script on its
 * first pass and afterwards once the interval has passed since the previous run ended. The
 * configured option selects either an out-of-process PowerShell runspace or a powershell.exe child
 * process killed after the interval. A thread interrupt ends the loop.
 */
using System;

namespace PowerShellRunner
{
    using System.Collections.Generic;
    using System.Management.Automation.Runspaces;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text;

    /// <summary>
    /// Runs the session release PowerShell script on a schedule.
    /// </summary>
    internal class ScriptScheduler
    {
        #region Fields

        /// <summary>
        /// The PS execution option read from the application configuration.
        /// </summary>
        private int executionOption;

        /// <summary>
        /// The PS Script path.
        /// </summary>
        private string scriptPath = string.Empty;

        /// <summary>
        /// The Startup Parameter List.
        /// </summary>
        private List<string> scriptParameters = new List<string>();

        /// <summary>
        /// The time in seconds to delay after the execution of every artifacts.
        /// </summary>
        private double executionIntervalSeconds = 300;

        /// <summary>
        /// The UTC time the artifacts were last executed. 
        /// </summary>
        private DateTime lastExecutionTime = DateTime.UtcNow;

        /// <summary>
        /// Whether the artifact execution needs to be forced or not.
        /// </summary>
        private bool forceExecution = true;

        #endregion

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="ScriptScheduler"/> class.
        /// </summary>
        public ScriptScheduler()
        {
        }
        #endregion

        #region Methods

        /// <summary>
        /// Reading Config file information
        /// </summary>
        /// <returns>returns status</returns>
        private bool LoadSettings()
        {
            try
            {
                // Both settings.ini and the scripts are looked up in the folder of the executing
                // assembly's CodeBase, not the current working directory.
                string settingsPath = Path.Combine(Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath), "settings.ini");

                if (!File.Exists(settingsPath))
                {
                    throw new FileNotFoundException("File Not Found in Path: " + settingsPath);
                }

                IniFile iniFile = new IniFile(settingsPath);
                // Lower-casing makes the match case-insensitive, so "Citrix" and "CITRIX" both
                // select the first branch.
                var environmentType = iniFile.ReadValue("Settings", "type").ToLower();

                if (string.Equals(environmentType, "citrix"))
                {
                    string users = iniFile.ReadValue("Settings", "users");
                    scriptParameters.Add(environmentType);
                    scriptParameters.Add(users);
                    scriptPath = Path.Combine(Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath), "ReleaseSessions.ps1");
                    if (!File.Exists(scriptPath))
                    {
                        throw new FileNotFoundException("File Not Found in Path: " + scriptPath);
                    }
                }
                else
                {
                    // This branch passes five positional arguments in a fixed order: install
                    // folder, user name, password, domain, user list. Any reordering here must be
                    // matched in the script.
                    string installDirectory = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
                    string userList = iniFile.ReadValue("Settings", "users");
                    string connectUser = iniFile.ReadValue("Settings", "HorizonConnectUser");
                    string connectPassword = iniFile.ReadValue("Settings", "HorizonConnectPassword");
                    // The stored password value is converted by ValueProtector before it is added
                    // to the arguments.
                    connectPassword = ValueProtector.DeobfuscateValue(connectPassword);
                    // The account is split on a backslash or "//", and index 0 becomes the domain.
                    // For "CORP\svc" this gives domain "CORP" and, on the next line, user name
                    // "svc".
                    string connectDomain = connectUser.Split(new string[] { "\\", "//" }, StringSplitOptions.None)[0];
                    string connectUserName = connectUser.Split(new string[] { "\\", "//" }, StringSplitOptions.None)[1];
                    scriptParameters.Add(installDirectory);
                    scriptParameters.Add(connectUserName);
                    scriptParameters.Add(connectPassword);
                    scriptParameters.Add(connectDomain);
                    scriptParameters.Add(userList);
                    scriptPath = Path.Combine(Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath), "ReleaseSessionsV1.ps1");
                    if (!File.Exists(scriptPath))
                    {
                        throw new FileNotFoundException("File Not Found in Path: " + scriptPath);
                    }
                }

                // Minutes become seconds: a value of 5 gives 300. A non-numeric value throws a
                // FormatException, which the catch below turns into a false return.
                int intervalInMinutes = Convert.ToInt32(iniFile.ReadValue("Settings", "PSExecutionIntervalInMins"));
                executionIntervalSeconds = TimeSpan.FromMinutes(intervalInMinutes).TotalSeconds;

                AppConfig appConfig = new AppConfig();

                // Option 0, which is also used when the setting is missing or unreadable, selects
                // the runspace path in RunLoop. Any other number selects the child-process path.
                executionOption = appConfig.RunPsScriptOption;
                return true;
            }
            catch (Exception exception)
            {
                // Every failure, including a missing settings file or script, ends here. RunLoop
                // then exits without running anything.
                AppLog.LogError("Initialization Error: " + exception.Message);
                AppLog.LogDebug("Exception: " + exception);
                return false;
            }
        }

        /// <summary>
        /// start Point
        /// </summary>
        internal void RunLoop()
        {
            if (!LoadSettings())
            {
                AppLog.LogError("Initialization failed. Exiting.");
                return;
            }

            while (true)
            {
                try
                {
                    // forceExecution starts true, so the first pass runs at once without waiting
                    // for the interval.
                    if (forceExecution || DateTime.UtcNow.Subtract(lastExecutionTime).TotalSeconds >= executionIntervalSeconds)
                    {
                        try
                        {
                            if (executionOption == 0)
                            {
                                AppLog.LogDebug("Run Powershell Script As Process using RunSpace.");
                                if (forceExecution)
                                {
                                    // The execution policy is checked only on the first run of the
                                    // runspace path, not on every run.
                                    SetExecutionPolicy("RemoteSigned");
                                }

                                RunScript(scriptPath, scriptParameters);
                            }
                            else
                            {
                                AppLog.LogDebug("Run Powershell Script As Process.");
                                // The run interval doubles as the script's timeout, so a process
                                // run can never overlap the next scheduled run.
                                RunScript(scriptPath, scriptParameters, executionIntervalSeconds);
                            }
                        }
                        catch (System.Threading.ThreadInterruptedException)
                        {
                            // An interrupt raised while a script runs ends the loop instead of
                            // being logged as a script failure.
                            break;
                        }
                        catch (Exception runException)
                        {
                            AppLog.LogError("Failed to Run Powershell Script: " + runException.Message);
                            AppLog.LogDebug("Exception: " + runException);
                        }

                        // The timestamp is taken after the run finishes, even a failed one, so the
                        // interval counts from the end of a run. With 300 s and a 60 s script
                        // started at t=0, the next run starts at about t=360, up to five seconds
                        // later because of the poll.
                        lastExecutionTime = DateTime.UtcNow;
                        forceExecution = false;
                    }

                    // Thread.Sleep throws ThreadInterruptedException when the thread is
                    // interrupted; the outer catch turns that into a clean exit from the loop.
                    System.Threading.Thread.Sleep(new System.TimeSpan(0, 0, 5));
                }
                catch (System.Threading.ThreadInterruptedException)
                {
                    break;
                }
                catch (Exception loopException)
                {
                    AppLog.LogError("Powershell Script Execution Service Error: " + loopException.Message);
                    AppLog.LogDebug("Exception: " + loopException);
                }
            }
        }

        /// <summary>
        /// Setting PowerShell Execution Policy
        /// </summary>
        /// <param name="executionPolicy"> Execution Policy Type </param>
        private void SetExecutionPolicy(string executionPolicy)
        {
            // An in-process runspace is used, so Get-/Set-ExecutionPolicy act through this host
            // process.
            using (System.Management.Automation.Runspaces.Runspace runspace = System.Management.Automation.Runspaces.RunspaceFactory.CreateRunspace(RunspaceConfiguration.Create()))
            {
                runspace.Open();
                string currentPolicy = string.Empty;

                try
                {
                    // Get the current Powershell Execution Policy.
                    System.Management.Automation.RunspaceInvoke scriptInvoker = new System.Management.Automation.RunspaceInvoke(runspace);
                    System.Collections.ObjectModel.Collection<System.Management.Automation.PSObject> policyResult = scriptInvoker.Invoke("Get-ExecutionPolicy");
                    if (policyResult != null)
                    {
                        if (policyResult.Count > 0)
                        {
                            // Only the first returned object is read; with no result the policy
                            // stays empty and nothing is changed.
                            currentPolicy = policyResult[0].ToString();
                        }
                    }

                    AppLog.LogDebug("Get-ExecutionPolicy Result: " + currentPolicy);
                }
                catch (Exception getException)
                {
                    AppLog.LogError("Get-ExecutionPolicy Error: " + getException.Message);
                    AppLog.LogDebug("Exception: " + getException);
                    return;
                }

                // RemoteSigned and Unrestricted, compared case-insensitively, are left as they
                // are. Any other non-empty policy is replaced with the requested one.
                if (!string.IsNullOrEmpty(currentPolicy))
                {
                    if (!currentPolicy.ToLower().Equals("remotesigned"))
                    {
                        if (!currentPolicy.ToLower().Equals("unrestricted"))
                        {
                            try
                            {
                                // Set Powershell Execution Policy to the requested type.
                                System.Management.Automation.RunspaceInvoke policyInvoker = new System.Management.Automation.RunspaceInvoke(runspace);
                                // The policy name is concatenated into the command text, so it
                                // must be a single valid policy word.
                                policyInvoker.Invoke("Set-ExecutionPolicy " + executionPolicy);
                            }
                            catch (Exception setException)
                            {
                                AppLog.LogError("Please set Powershell execution policy as RemoteSigned or Unrestricted.");
                                AppLog.LogError("Set-ExecutionPolicy Error: " + setException.Message);
                                AppLog.LogDebug("Exception: " + setException);
                                // Returning here skips Close, but the using block still disposes
                                // the runspace.
                                return;
                            }
                        }
                    }
                }

                runspace.Close();
            }
        }

        /// <summary>
        /// Executes specfied PS script.
        /// </summary>
        /// <param name="scriptPath">powershell script path</param>
        private void RunScriptInRunspace(string scriptPath)
        {
            // Runs a script in-process by path only; no arguments are added.
            using (System.Management.Automation.Runspaces.Runspace runspace = System.Management.Automation.Runspaces.RunspaceFactory.CreateRunspace(RunspaceConfiguration.Create()))
            {
                runspace.Open();
                using (System.Management.Automation.PowerShell powerShell = System.Management.Automation.PowerShell.Create())
                {
                    powerShell.Runspace = runspace;
                    powerShell.AddCommand(scriptPath);
                    System.Collections.ObjectModel.Collection<System.Management.Automation.PSObject> results = new System.Collections.ObjectModel.Collection<System.Management.Automation.PSObject>();
                    try
                    {
                        results = powerShell.Invoke();
                    }
                    catch (Exception invokeException)
                    {
                        AppLog.LogError("Powershell Script/Execution Error: " + invokeException.Message);
                        AppLog.LogDebug("Exception: " + invokeException);
                    }

                    if (results != null)
                    {
                        foreach (System.Management.Automation.PSObject result in results)
                        {
                            if (result != null)
                            {
                                AppLog.LogInfo(result.ToString());
                            }
                        }
                    }
                }

                runspace.Close();
            }
        }

        /// <summary>
        /// Runs the Powershell Script/Execution as a Powershell Process.
        /// </summary>
        /// <param name="scriptPath">powershell script path</param>
        /// <param name="parameters">list of parameters</param>
        private void RunScript(string scriptPath, List<string> parameters)
        {
            // A null connection info gives a runspace backed by a separate local PowerShell
            // process. A crash in the script then does not take down this process.
            using (System.Management.Automation.Runspaces.Runspace runspace = System.Management.Automation.Runspaces.RunspaceFactory.CreateOutOfProcessRunspace(null))
            {
                runspace.Open();
                using (System.Management.Automation.PowerShell powerShell = System.Management.Automation.PowerShell.Create())
                {
                    powerShell.Runspace = runspace;
                    powerShell.AddCommand(scriptPath);
                    // Arguments are added positionally in list order, matching the order
                    // LoadSettings built.
                    foreach (string parameter in parameters)
                    {
                        powerShell.AddArgument(parameter);
                    }

                    System.Collections.ObjectModel.Collection<System.Management.Automation.PSObject> results = new System.Collections.ObjectModel.Collection<System.Management.Automation.PSObject>();
                    try
                    {
                        // Unlike the process path, this Invoke has no timeout and blocks until the
                        // script ends.
                        results = powerShell.Invoke();
                    }
                    catch (System.Threading.ThreadInterruptedException)
                    {
                        // A stop ends the loop; disposing the runspace ends the script's process.
                        throw;
                    }
                    catch (Exception invokeException)
                    {
                        // After a failure, results keeps the empty collection it started with, so
                        // the loop below logs nothing.
                        AppLog.LogError("Powershell Script/Execution Error: " + invokeException.Message);
                        AppLog.LogDebug("Exception: " + invokeException);
                    }

                    if (results != null)
                    {
                        foreach (System.Management.Automation.PSObject result in results)
                        {
                            if (result != null)
                            {
                                AppLog.LogInfo(result.ToString());
                            }
                        }
                    }
                }

                runspace.Close();
            }
        }

        /// <summary>
        /// Run Powershell Script/Execution as Process
        /// </summary>
        /// <param name="scriptFilePath">Powershell script path</param>
        /// <param name="parameters">List of parameters to be passed</param>
        /// <param name="timeoutSeconds">PS Script execution timeout</param>
        private void RunScript(string scriptFilePath, List<string> parameters, double timeoutSeconds)
        {
            try
            {
                // Each argument is quoted on its own, so spaces or quotes inside a value such as
                // the password do not split it into several arguments.
                string arguments = string.Join(" ", parameters.Select(QuoteArgument));

                using (Process process = new Process())
                {
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.FileName = "powershell.exe";
                    // Unrestricted is set for this process only, so the runspace-path policy
                    // change is not needed here.
                    process.StartInfo.Arguments =
                        " -NoProfile -ExecutionPolicy unrestricted -file \"" +
                            scriptFilePath + "\" " + arguments;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    process.Start();
                    // Both streams are read while the script runs, so a script that writes more
                    // than a pipe holds does not block on its write.
                    System.Threading.Tasks.Task<string> outputRead = process.StandardOutput.ReadToEndAsync();
                    // Both reads are started right after Start and run in the background while the
                    // wait loop below polls.
                    System.Threading.Tasks.Task<string> errorRead = process.StandardError.ReadToEndAsync();
                    DateTime startTime = DateTime.UtcNow;
                    bool timedOut = false;
                    // Polling every three seconds means a timeout is detected up to about three
                    // seconds late. With 300 s the script is killed by roughly 303 s.
                    while (!process.HasExited)
                    {
                        if (DateTime.UtcNow.Subtract(startTime).TotalSeconds >= timeoutSeconds)
                        {
                            if (!process.HasExited)
                            {
                                // HasExited is checked again because the process may have ended
                                // between the loop test and here.
                                process.Kill();
                            }

                            timedOut = true;
                            break;
                        }

                        try
                        {
                            System.Threading.Thread.Sleep(new System.TimeSpan(0, 0, 3));
                        }
                        catch (System.Threading.ThreadInterruptedException)
                        {
                            // A stop ends the script with the loop, so it is not left running.
                            process.Kill();
                            throw;
                        }
                    }

                    // On timeout the partial output is not read or logged; only the timeout
                    // message is written.
                    if (timedOut)
                    {
                        AppLog.LogError("Powershell script timeout and killed.");
                    }
                    else
                    {
                        string output = outputRead.Result;
                        if (!string.IsNullOrEmpty(output))
                        {
                            // Only trailing '\n' characters are trimmed, so with CRLF line endings
                            // a final '\r' remains in the log text.
                            AppLog.LogInfo(output.TrimEnd(new char[] { '\n' }));
                        }

                        string error = errorRead.Result;
                        if (!string.IsNullOrEmpty(error))
                        {
                            AppLog.LogError(error.TrimEnd(new char[] { '\n' }));
                        }
                    }
                }
            }
            catch (System.Threading.ThreadInterruptedException)
            {
                // Rethrown so RunLoop sees the interrupt and stops instead of logging it as a
                // process error.
                throw;
            }
            catch (Exception processException)
            {
                AppLog.LogError("PS Script/Execution As Process Error: " + processException.Message);
                AppLog.LogDebug("Exception: " + processException);
            }
        }

        /// <summary>
        /// Quotes a single command line argument so that it is passed as one value.
        /// </summary>
        /// <param name="argument">The argument value.</param>
        /// <returns>The quoted argument.</returns>
        private static string QuoteArgument(string argument)
        {
            // The result follows the standard Windows command-line parsing rules, in which
            // backslashes are literal unless they precede a double quote.
            StringBuilder builder = new StringBuilder("\"");
            int backslashes = 0;
            // A null argument is treated as empty and yields "" (two quote characters), so it
            // still counts as one argument.
            foreach (char character in argument ?? string.Empty)
            {
                if (character == '\\')
                {
                    // Backslashes are only counted here; how many to write depends on the
                    // character that follows them.
                    backslashes++;
                    continue;
                }

                // Before a quote, n backslashes become 2n+1 so the quote stays literal. Before
                // other characters they are written unchanged. For a\"b the output is "a\\\"b".
                builder.Append('\\', character == '"' ? (backslashes * 2) + 1 : backslashes);
                builder.Append(character);
                backslashes = 0;
            }

            // Trailing backslashes are doubled because the closing quote follows them. For C:\dir\
            // the result is "C:\dir\\", which parses back to C:\dir\.
            builder.Append('\\', backslashes * 2);
            return builder.Append('"').ToString();
        }
        #endregion
    }
}
