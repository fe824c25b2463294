using Quartz;
using System;

namespace VelriRix.Business
{
    // A job's cron.schedule (Quartz cron syntax, seconds first) turned into run times.
    public static class CronScheduleEvaluator
    {
        public static DateTime ComputeNextRun(string schedule, DateTime from)
        {
            DateTimeOffset? next = new CronExpression(schedule).GetNextValidTimeAfter(new DateTimeOffset(from));
            if (next == null)
            {
                throw new FormatException("The cron schedule '" + schedule + "' has no run after " + from.ToString("o") + ".");
            }
            return next.Value.LocalDateTime;
        }

        public static bool IsDue(DateTime now, DateTime nextRun)
        {
            return now >= nextRun;
        }
    }
}
