using VelriRix.Business;
using VelriRix.Properties;
using NLog;
using Quartz;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace VelriRix.Business
{
    /// <summary>
    /// Quartz does not start this job while a previous run is still executing, so a slow sync
    /// delays the next one rather than overlapping it.
    /// </summary>
    [DisallowConcurrentExecution]
    public class SynchronizeJob : IJob
    {
        private Logger logger = LogManager.GetCurrentClassLogger();

        // The schedule timestamp an operator pause was last announced for; used to log the
        // pause once (and re-log a new `brirador ignore` value or resume) rather than on every
        // scheduled run.
        private static DateTime? announcedPause;

        public Task Execute(IJobExecutionContext context)
        {
            // While an operator pause is in effect, skip the cycle entirely: don't compute or send
            // anything. Changes made meanwhile are caught up on the first run after the pause ends.
            var pausedUntil = new PushPause(PushPause.DefaultPath).PausedUntilUtc(DateTime.UtcNow);
            if (pausedUntil != null)
            {
                if (announcedPause != pausedUntil)
                {
                    logger.Info("Pushing data is paused until " + pausedUntil.Value.ToLocalTime().ToString("g")
                        + "; the sync is skipped until then.");
                }
                announcedPause = pausedUntil;
                return Task.CompletedTask;
            }
            if (announcedPause != null)
            {
                logger.Info("Pushing data resumed; this sync sends what changed during the pause.");
                announcedPause = null;
            }

            try
            {
                logger.Info("Synchronize task started");
                // A configured AutoCount server selects DataSynchronizer; an empty setting falls
                // back to SQLDataSynchronizer.
                if (!string.IsNullOrEmpty(Settings.Default.AutoCountServer))
                {
                    logger.Info("autocount task started");
                    DataSynchronizer syncrhonizer = new DataSynchronizer();
                    // Blocking here makes this branch's failures arrive as an AggregateException
                    // inside the try block.
                    syncrhonizer.Run().Wait();
                    return Task.CompletedTask;
                }
                else
                {
                    logger.Info("sql task started");
                    SQLDataSynchronizer syncrhonizer = new SQLDataSynchronizer();
                    // This task is returned unawaited, so failures it reports through the task
                    // reach Quartz directly rather than the catch blocks below.
                    return syncrhonizer.Run();
                }
            }
            catch (AggregateException ex)
            {
                logger.Error(ex.ToString());
                // Each inner exception is logged on its own before rethrowing lets the failure
                // reach the scheduler.
                ex.InnerExceptions.ToList().ForEach(x => logger.Error(x));
                throw ex;
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
                throw ex;
            }
        }
    }
}
