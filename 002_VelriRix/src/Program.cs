/*
 * Sets up the process, then offers the command line to two CLI handlers; if neither takes it, runs
 * as the AutoCountServiceCenter Windows service and logs any startup exception.
 */
using VelriRix.Business;
using System;
using System.ServiceProcess;

namespace VelriRix
{
    class Program
    {
        static void Main(string[] args)
        {
            VelriRix.Business.Brirador.MailboxClient.ConfigureProcess();

            int cliExitCode;

            // The || stops at the first handler that claims the arguments, so AgentCli is tried
            // only when PushPause declines them.
            if (VelriRix.Business.PushPause.TryRunCli(args, out cliExitCode) ||
                VelriRix.Business.Brirador.AgentCli.TryRun(args, out cliExitCode))
            {
                Environment.ExitCode = cliExitCode;
                return;
            }

            var logger = NLog.LogManager.GetCurrentClassLogger();

            try
            {
                ServiceBase.Run(new AutoCountServiceCenter());
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                logger.Error(ex.ToString());
            }
        }
    }
}
