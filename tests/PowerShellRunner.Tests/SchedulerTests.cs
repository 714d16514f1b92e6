/*
 * Drives the built program end to end through ProgramRun. Each test seeds the session list or
 * replaces ReleaseSessions.ps1, writes settings.ini with a type, a RunPsScriptOption and an
 * interval, and starts the program without arguments so it enters the scheduler loop. It then
 * waits for log text and stops the run with Ctrl+C. The tests check which sessions are released,
 * timeouts, large output, Ctrl+C during a script, and a missing settings file.
 */
namespace PowerShellRunner.Tests
{
    using System;
    using System.IO;
    using System.Text;
    using System.Threading;
    using Xunit;

    /// <summary>
    /// The scheduled session release, run through the built program as a user starts it.
    /// </summary>
    public class SchedulerTests
    {
        [Fact]
        public void CitrixRunReleasesTheListedUsersSessionsInARunspace()
        {
            using (ProgramRun run = new ProgramRun())
            {
                // The users line that Settings writes lists only kiosk1 and kiosk2, so session 2
                // of CORP\other must remain in the file.
                File.WriteAllLines(run.SessionsFile, new[] { "1,CORP\\kiosk1", "2,CORP\\other", "3,CORP\\kiosk2" });
                run.Settings("Citrix", 0, "5");
                run.Start();

                // Waits for one release message, then checks the other only after Stop, once all
                // output has been captured.
                Assert.True(run.WaitFor("Released citrix session 3 of CORP\\kiosk2"), run.Output);
                Assert.Equal(0, run.Stop());
                Assert.Contains("Released citrix session 1 of CORP\\kiosk1", run.Output);
                Assert.Equal(new[] { "2,CORP\\other" }, File.ReadAllLines(run.SessionsFile));
            }
        }

        [Fact]
        public void HorizonRunConnectsWithThePasswordFromSettingsInAProcess()
        {
            using (ProgramRun run = new ProgramRun())
            {
                File.WriteAllLines(run.SessionsFile, new[] { "1,CORP\\kiosk1", "2,CORP\\other", "3,CORP\\kiosk2" });
                // The password holds a space and double quotes; settings.ini stores its Base64
                // while the child gets the plain text, so the run only passes if the value is
                // decoded and passed on intact.
                run.HorizonPassword = "p@ss \"w0rd\"";
                run.Settings("horizon", 1, "5", Convert.ToBase64String(Encoding.UTF8.GetBytes(run.HorizonPassword)));
                run.Start();

                Assert.True(run.WaitFor("Released Horizon session 3 of CORP\\kiosk2"), run.Output);
                Assert.Equal(0, run.Stop());
                Assert.Contains("Released Horizon session 1 of CORP\\kiosk1", run.Output);
                Assert.Equal(new[] { "2,CORP\\other" }, File.ReadAllLines(run.SessionsFile));
            }
        }

        [Fact]
        public void ProcessModeKillsAScriptThatOutlastsTheInterval()
        {
            using (ProgramRun run = new ProgramRun())
            {
                // An interval of 0 against a two-minute sleep makes the script outlast its time;
                // the absence of 'finished' shows it was killed.
                run.Write("ReleaseSessions.ps1", "Start-Sleep -Seconds 120; 'finished'");
                run.Settings("citrix", 1, "0");
                run.Start();

                Assert.True(run.WaitFor("Powershell script timeout and killed."), run.Output);
                run.Stop();
                Assert.DoesNotContain("finished", run.Output);
            }
        }

        [Fact]
        public void ProcessModeLogsOutputLargerThanAPipeHolds()
        {
            using (ProgramRun run = new ProgramRun())
            {
                // 3000 lines of about 71 bytes each, roughly 213 KB, more than a 64 KiB Linux pipe
                // holds; a reader that waited for exit would stall into a timeout, which the last
                // assertion rules out.
                run.Write("ReleaseSessions.ps1", "1..3000 | ForEach-Object { 'line {0:d4} {1}' -f $_, ('x' * 60) }; [Console]::Error.WriteLine('written')");
                run.Settings("citrix", 1, "1");
                run.Start();

                Assert.True(run.WaitFor("line 3000"), run.Output);
                run.Stop();
                Assert.Contains("line 0001", run.Output);
                Assert.Contains("ERROR written", run.Output);
                Assert.DoesNotContain("timeout", run.Output);
            }
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public void CtrlCWhileTheScriptRunsEndsTheProgramAndTheScript(int runPsScriptOption)
        {
            using (ProgramRun run = new ProgramRun())
            {
                // started.txt shows the script is running, and finished.txt would appear only if
                // its 5-second sleep were allowed to end.
                run.Write("ReleaseSessions.ps1", "Set-Content \"$PSScriptRoot/started.txt\" 1; Start-Sleep -Seconds 5; Set-Content \"$PSScriptRoot/finished.txt\" 1");
                run.Settings("citrix", runPsScriptOption, "5");
                run.Start();

                Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(run.Folder, "started.txt")), 90000), run.Output);
                Assert.Equal(0, run.Stop());
                // Seven seconds outlasts the script's sleep, so a missing finished.txt means the
                // script ended along with the program.
                Thread.Sleep(7000);
                Assert.False(File.Exists(Path.Combine(run.Folder, "finished.txt")), run.Output);
                Assert.DoesNotContain("ERROR", run.Output);
            }
        }

        [Fact]
        public void MissingSettingsFileEndsTheProgramWithAnInitializationError()
        {
            using (ProgramRun run = new ProgramRun())
            {
                // Without settings.ini the program must end by itself, and the logged message must
                // name the full path in the run folder.
                File.Delete(Path.Combine(run.Folder, "settings.ini"));
                run.Start();

                run.WaitForExit();
                Assert.Contains("Initialization Error: File Not Found in Path: " + Path.Combine(run.Folder, "settings.ini"), run.Output);
            }
        }
    }
}
