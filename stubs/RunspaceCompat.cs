// Stand-in for the Windows PowerShell 5.1 API members that the PowerShell 7 SDK lacks:
// RunspaceConfiguration.Create() and RunspaceInvoke. Only the members the program calls.
namespace System.Management.Automation.Runspaces
{
    /// <summary>
    /// Stands in for the 5.1 runspace configuration; converts to the default initial session state.
    /// </summary>
    public sealed class RunspaceConfiguration
    {
        public static RunspaceConfiguration Create()
        {
            return new RunspaceConfiguration();
        }

        public static implicit operator InitialSessionState(RunspaceConfiguration configuration)
        {
            return InitialSessionState.CreateDefault();
        }
    }
}

namespace System.Management.Automation
{
    using System.Collections.ObjectModel;
    using System.Management.Automation.Runspaces;

    /// <summary>
    /// Stands in for the 5.1 RunspaceInvoke; runs script text through PowerShell on the given runspace.
    /// </summary>
    public class RunspaceInvoke
    {
        private readonly Runspace runspace;

        public RunspaceInvoke(Runspace runspace)
        {
            this.runspace = runspace;
        }

        public Collection<PSObject> Invoke(string script)
        {
            using (PowerShell powerShell = PowerShell.Create())
            {
                powerShell.Runspace = this.runspace;
                return powerShell.AddScript(script).Invoke();
            }
        }
    }
}
