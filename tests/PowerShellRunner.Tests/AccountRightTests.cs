namespace PowerShellRunner.Tests
{
    using System.IO;
    using Xunit;

    /// <summary>
    /// Granting a user right through the built program's -grant start, with the LSA stand-in.
    /// </summary>
    public class AccountRightTests
    {
        [Fact]
        public void GrantingARightRecordsItOnceInThePolicy()
        {
            using (ProgramRun run = new ProgramRun())
            {
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    run.Start("-grant", "root", "SeServiceLogonRight");
                    Assert.Equal(0, run.WaitForExit());
                }

                string line = Assert.Single(File.ReadAllLines(run.PolicyFile));
                Assert.Matches(@"^S-1-5-21-\d+-\d+-\d+-0 SeServiceLogonRight$", line);
            }
        }

        [Fact]
        public void UnknownAccountOrRightExitsWithItsWin32Error()
        {
            using (ProgramRun run = new ProgramRun())
            {
                // Linux keeps the low 8 bits of an exit code; the program prints the whole code.
                run.Start("-grant", "no-such-account", "SeServiceLogonRight");
                Assert.Equal(1332 & 0xFF, run.WaitForExit());
                Assert.Contains("LookupAccountName failed: 1332", run.Output);

                run.Start("-grant", "root", "SeServiceLogonRite");
                Assert.Equal(1313 & 0xFF, run.WaitForExit());
                Assert.Contains("LsaAddAccountRights failed: 1313", run.Output);
                Assert.False(File.Exists(run.PolicyFile));
            }
        }
    }
}
