namespace PowerShellRunner
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Threading;
    using log4net;
    using log4net.Config;

    /// <summary>
    /// The program's start.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Configures logging, then grants a user right (-grant ACCOUNT RIGHT) or runs the scheduler until Ctrl+C.
        /// </summary>
        /// <param name="args">The command line arguments.</param>
        /// <returns>The exit code.</returns>
        private static int Main(string[] args)
        {
            Assembly assembly = Assembly.GetEntryAssembly();
            XmlConfigurator.Configure(LogManager.GetRepository(assembly), new FileInfo(assembly.Location + ".config"));
            if (args.Length == 3 && args[0] == "-grant")
            {
                return (int)new AccountRightGranter().GrantAccountRight(args[1], args[2]);
            }

            ScriptScheduler scheduler = new ScriptScheduler();
            Thread worker = new Thread(scheduler.RunLoop);
            Console.CancelKeyPress += (sender, eventArgs) =>
            {
                eventArgs.Cancel = true;
                worker.Interrupt();
            };
            worker.Start();
            worker.Join();
            AppLog.ShutdownLog();
            return 0;
        }
    }
}
