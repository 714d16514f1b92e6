/*
 * Makes a throwaway copy of the built program in a temporary folder, runs it through dotnet with
 * environment variables that tie its files to that folder, and gathers stdout and stderr into one
 * buffer. Tests build it, may rewrite files through Write or Settings, call Start, then poll with
 * WaitFor or end the run with WaitForExit or Stop. Dispose kills any live process and deletes the
 * folder. The output handlers and the test thread share the builder, so each access locks it.
 */
namespace PowerShellRunner.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;

    /// <summary>
    /// Runs a copy of the built program in a folder of its own, started as the README starts it.
    /// </summary>
    internal sealed class ProgramRun : IDisposable
    {
        /// <summary>
        /// Both values come from AssemblyMetadata attributes on the test assembly; a missing key
        /// throws while the type initializes, so no ProgramRun can be made.
        /// </summary>
        private static readonly string ProgramDirectory = Metadata("ProgramDirectory");

        private static readonly string StubsDirectory = Metadata("StubsDirectory");

        private readonly StringBuilder output = new StringBuilder();

        /// <summary>
        /// Set by Start and replaced by each later Start; WaitFor, WaitForExit and Stop act on the
        /// last process started.
        /// </summary>
        private Process process;

        internal ProgramRun()
        {
            // Files are copied so a test can rewrite settings.ini and the config without touching
            // the build output; a symbolic link is recreated as a link to the same target.
            this.Folder = Directory.CreateTempSubdirectory("PowerShellRunner.Tests.").FullName;
            foreach (FileInfo file in new DirectoryInfo(ProgramDirectory).GetFiles())
            {
                string copy = Path.Combine(this.Folder, file.Name);
                if (file.LinkTarget != null)
                {
                    File.CreateSymbolicLink(copy, file.LinkTarget);
                }
                else
                {
                    file.CopyTo(copy);
                }
            }

            // Subdirectories are linked, not copied; Dispose removes these links before deleting
            // the folder.
            foreach (string directory in Directory.GetDirectories(ProgramDirectory))
            {
                Directory.CreateSymbolicLink(Path.Combine(this.Folder, Path.GetFileName(directory)), directory);
            }

            // Neither file is created here; both paths reach the child through BROKER_SESSIONS and
            // LSA_POLICY_FILE, and a test that needs sessions writes the file itself.
            this.SessionsFile = Path.Combine(this.Folder, "sessions.txt");
            this.PolicyFile = Path.Combine(this.Folder, "policy.txt");
        }

        internal string Folder { get; }

        internal string SessionsFile { get; }

        internal string PolicyFile { get; }

        internal string HorizonPassword { get; set; } = string.Empty;

        internal string Output
        {
            get
            {
                lock (this.output)
                {
                    return this.output.ToString();
                }
            }
        }

        internal void Write(string fileName, string text)
        {
            File.WriteAllText(Path.Combine(this.Folder, fileName), text);
        }

        /// <summary>
        /// Replaces settings.ini with a [Settings] section and sets RunPsScriptOption in the copied
        /// config; for example, ("citrix", 1, "0") writes type=citrix and
        /// PSExecutionIntervalInMins=0, and turns value="0" into value="1". If the regex finds no
        /// match, the config is written back unchanged.
        /// </summary>
        internal void Settings(string type, int runPsScriptOption, string intervalInMinutes, string password = "")
        {
            this.Write("settings.ini", "[Settings]\ntype=" + type + "\nusers=CORP\\kiosk1, CORP\\kiosk2\n" +
                "HorizonConnectUser=CORP\\svc-release\nHorizonConnectPassword=" + password +
                "\nPSExecutionIntervalInMins=" + intervalInMinutes + "\n");
            string configPath = Path.Combine(this.Folder, "PowerShellRunner.dll.config");
            File.WriteAllText(configPath, Regex.Replace(File.ReadAllText(configPath),
                "key=\"RunPsScriptOption\" value=\"\\d*\"", "key=\"RunPsScriptOption\" value=\"" + runPsScriptOption + "\""));
        }

        internal void Start(params string[] arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            startInfo.ArgumentList.Add(Path.Combine(this.Folder, "PowerShellRunner.dll"));
            foreach (string argument in arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }

            // The stubs directory comes first in PATH, so its commands win over installed ones,
            // followed by the PowerShell files under the linked runtimes folder.
            string powerShellHome = Path.Combine(this.Folder, "runtimes", "unix", "lib", "net10.0");
            startInfo.Environment["PATH"] = StubsDirectory + ":" + powerShellHome + ":" + Environment.GetEnvironmentVariable("PATH");
            startInfo.Environment["PSModulePath"] = Path.Combine(StubsDirectory, "Modules");
            startInfo.Environment["BROKER_SESSIONS"] = this.SessionsFile;
            startInfo.Environment["HORIZON_ACCOUNT"] = "CORP\\svc-release";
            startInfo.Environment["HORIZON_PASSWORD"] = this.HorizonPassword;
            startInfo.Environment["LSA_POLICY_FILE"] = this.PolicyFile;
            this.process = new Process { StartInfo = startInfo };
            this.process.OutputDataReceived += this.Received;
            this.process.ErrorDataReceived += this.Received;
            this.process.Start();
            // Reading both streams asynchronously keeps a child with a lot of output from blocking
            // on a full pipe.
            this.process.BeginOutputReadLine();
            this.process.BeginErrorReadLine();
        }

        /// <summary>
        /// Waits until the output holds the text, or the program has ended.
        /// </summary>
        internal bool WaitFor(string text, int seconds = 90)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Polls every 100 ms and stops early when the process exits, so a crashed program
            // fails fast; the final check counts text that arrived just before the exit.
            while (!this.Output.Contains(text) && !this.process.HasExited && watch.Elapsed.TotalSeconds < seconds)
            {
                Thread.Sleep(100);
            }

            return this.Output.Contains(text);
        }

        /// <summary>
        /// Waits for the program to end by itself and gives its exit code.
        /// </summary>
        internal int WaitForExit()
        {
            // A hung program ends the test after 60 seconds, with what it printed in the exception
            // message.
            if (!this.process.WaitForExit(60000))
            {
                throw new TimeoutException("The program did not end: " + this.Output);
            }

            // Without a timeout it also waits for the last redirected output.
            this.process.WaitForExit();
            return this.process.ExitCode;
        }

        /// <summary>
        /// Presses Ctrl+C and waits for the program to end.
        /// </summary>
        internal int Stop()
        {
            // Sends SIGINT (2) through libc, which .NET reports as Ctrl+C; the program's
            // CancelKeyPress handler cancels the termination and interrupts the worker, so a clean
            // stop returns 0.
            kill(this.process.Id, 2);
            return this.WaitForExit();
        }

        public void Dispose()
        {
            // Kills the whole process tree, so PowerShell children do not outlive the test.
            if (this.process != null && !this.process.HasExited)
            {
                this.process.Kill(true);
            }

            foreach (string link in Directory.GetDirectories(this.Folder))
            {
                Directory.Delete(link);
            }

            Directory.Delete(this.Folder, true);
        }

        private static string Metadata(string key)
        {
            return typeof(ProgramRun).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(attribute => attribute.Key == key).Value;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int signal);

        /// <summary>
        /// Runs on pool threads for both streams; the null Data that ends a stream is appended as
        /// an empty line.
        /// </summary>
        private void Received(object sender, DataReceivedEventArgs eventArgs)
        {
            lock (this.output)
            {
                this.output.AppendLine(eventArgs.Data);
            }
        }
    }
}
