/*
 * Runs as a Windows service that starts four independent parts from Run and stops them in OnStop:
 * an optional OWIN web listener, a Quartz scheduler started on a background task, the AgentHost
 * mailbox, and a SignalR client. Each part except the SignalR client is started inside its own
 * catch, so one failing does not stop the others from starting. The webApp, scheduler,
 * schedulerStart and brirador fields carry what Run creates over to OnStop. OnStop disposes in a
 * fixed order and tolerates fields left null by parts that were disabled or failed.
 */
using VelriRix.Business;
using VelriRix.Business.Brirador;
using VelriRix.Properties;
using Microsoft.Owin.Hosting;
using Quartz;
using Quartz.Impl;
using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace VelriRix
{
    public class AutoCountServiceCenter : ServiceBase
    {
        NLog.Logger logger;

        public AutoCountServiceCenter()
        {
            InitializeComponent();

            logger = NLog.LogManager.GetCurrentClassLogger();
        }

        private IDisposable webApp;

        private IScheduler scheduler;

        private Task schedulerStart;

        private AgentHost brirador;

        protected override void OnStart(string[] args)
        {
            Run();
        }

        protected override void OnStop()
        {
            // Ask the Brirador relay to stop first and give it a moment to finish.
            try
            {
                // The ten-second bound keeps OnStop from hanging on the mailbox, and the separate
                // catch lets the web and scheduler shutdown still run if it throws.
                if (brirador != null) brirador.Stop(TimeSpan.FromSeconds(10));
            }
            catch (Exception ex)
            {
                // Log the exception type only, never the message, which carries the file path.
                logger.Error("Brirador mailbox did not stop cleanly (" + ex.GetType().Name + ").");
            }

            try
            {
                logger.Info("WebAPI stopping", "Service");

                if (webApp != null)
                {
                    webApp.Dispose();
                }

                logger.Info("WebAPI stopped", "Service");

                // A scheduler still being started is started before it is shut down.
                if (schedulerStart != null) schedulerStart.Wait();
                // The scheduler field is assigned inside the background start task, so it is read
                // only after that task has finished above.
                if (scheduler != null)
                {
                    logger.Info("scheduler stopping", "Service");
                    scheduler.Shutdown().Wait();
                    logger.Info("scheduler stopped", "Service");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Returns true only when the flag is on and a URL is set: (true, null) gives false, and
        /// (false, any non-empty URL) gives false, which makes Run log the listener-off message.
        /// </summary>
        public static bool ShouldStartListener(bool enableListener, string url)
        {
            return enableListener && !string.IsNullOrEmpty(url);
        }

        public void Run()
        {
            try
            {
                var url = Settings.Default.url;

                if (ShouldStartListener(Settings.Default.EnableListener, url))
                {
                    webApp = WebApp.Start<StartUp>(url);
                    logger.Info("micro service started at: " + url);
                }
                else if (!string.IsNullOrEmpty(url))
                {
                    logger.Info("legacy listener not started: EnableListener is off (the Brirador mailbox does not need it).");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "error in service");
                logger.Error(ex.ToString());
                Console.WriteLine(string.Format("Error in starting micro service: {0}", ex));
            }

            // The scheduler gets its own try so that a listener failure above does not keep it
            // from starting.
            try
            {
                if (Settings.Default.EnableScheduler)
                {
                    logger.Info("run scheduler");

                    // Starting on a separate task lets OnStart return without waiting on Quartz;
                    // OnStop waits on this task before shutting down.
                    schedulerStart = Task.Run(() =>
                    {
                        logger.Info("another thread");
                        try
                        {
                            // GetResult rethrows the original exception rather than an
                            // AggregateException, and catching it here means the task itself
                            // always ends normally, so OnStop's Wait does not throw a start
                            // failure.
                            StartScheduler().GetAwaiter().GetResult();
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, "scheduler failed to start");
                        }
                    });
                }

                logger.Info("done run");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "error in service");
                logger.Error(ex.ToString());
                Console.WriteLine(string.Format("Error in starting micro service: {0}", ex));
            }

            // These run whether or not the earlier blocks failed. StartSignalR has no catch of its
            // own here, so an exception thrown while constructing the client or registering
            // handlers reaches OnStart.
            StartBriradorMailbox();
            StartSignalR();
        }

        private void StartSignalR()
        {
            // The client is skipped when either the hub URL or the workspace id is empty.
            if (string.IsNullOrEmpty(Settings.Default.HubUrl) || string.IsNullOrEmpty(Settings.Default.WorkspaceId)) return;
            var signalR = new SignalRClientService(Settings.Default.HubUrl, Settings.Default.WorkspaceId);
            // Handlers are registered before the connection starts, so pushes that arrive right
            // after connecting are handled.
            signalR.RegisterHandlers();
            // The task is not awaited and the client is not kept in a field, so OnStop does
            // nothing with it.
            Task.Run(() => signalR.Start());
        }

        private void StartBriradorMailbox()
        {
            try
            {
                // The mailbox is given the default setup path, this service's logger, and null for
                // its third argument.
                brirador = new AgentHost(BriradorAgentConfig.DefaultSetupPath, logger, null);
                brirador.Start();
            }
            catch (Exception ex)
            {
                // Log the exception type only, never the message, which carries the file path.
                logger.Error("Brirador mailbox failed to start (" + ex.GetType().Name + ").");
            }
        }

        private async Task StartScheduler()
        {
            // The field is set before Start, so OnStop can shut the scheduler down even if a later
            // step here throws.
            scheduler = await new StdSchedulerFactory().GetScheduler();
            await scheduler.Start();

            IJobDetail synchronizeJob = JobBuilder.Create<SynchronizeJob>().WithIdentity("SynchronizeJob", "group1").Build();

            // The trigger shares the job's name and group, fires at once, then repeats every
            // minute with no end.
            ITrigger trigger = TriggerBuilder.Create()
              .WithIdentity("SynchronizeJob", "group1")
              .StartNow()
              .WithSimpleSchedule(x => x.WithIntervalInMinutes(1).RepeatForever()).Build();

            await scheduler.ScheduleJob(synchronizeJob, trigger);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Brirador Devices";
        }

        /// <summary>
        /// Frees the components container only on an explicit dispose, then lets ServiceBase
        /// release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private IContainer components;
    }
}
