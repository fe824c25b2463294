using System;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VelriRix.Business.Brirador;

namespace VelriRix.Business
{
    /// <summary>
    /// The operator's pause of the pushed sync (the scheduler's jobs), as kept in a small JSON file.
    /// While it holds, SynchronizeJob skips its cycles; the Brirador mailbox is not touched.
    /// </summary>
    public sealed class PushPause
    {
        public const string FileName = "push-pause.json";

        readonly string path;

        public PushPause(string path)
        {
            this.path = path;
        }

        /// <summary>Beside the installed agent.</summary>
        public static string DefaultPath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName); }
        }

        /// <summary>The UTC moment pushing starts again, or null when it is not paused (no file, an
        /// ended pause, or a file that does not read: then pushing goes on).</summary>
        public DateTime? PausedUntilUtc(DateTime nowUtc)
        {
            try
            {
                if (!File.Exists(path)) return null;
                var until = WorkspacePause.UntilOf(BriradorAgentConfig.ParseJson(File.ReadAllText(path)));
                if (!until.HasValue)
                {
                    logger.Error("push-pause.json has no readable untilUtc; pushing goes on.");
                    return null;
                }
                return until.Value > nowUtc ? until : null;
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is JsonException)
            {
                logger.Error("push-pause.json could not be read (" + error.GetType().Name + "); pushing goes on.");
                return null;
            }
        }

        /// <summary>--pause-push [minutes] (1 to a week, default an hour) and --resume-push; false for any other arguments.</summary>
        public static bool TryRunCli(string[] args, out int exitCode)
        {
            exitCode = 0;
            if (args == null || args.Length == 0) return false;
            var pause = string.Equals(args[0], "--pause-push", StringComparison.OrdinalIgnoreCase);
            if (!pause && !string.Equals(args[0], "--resume-push", StringComparison.OrdinalIgnoreCase)) return false;
            exitCode = Run(args, pause, DefaultPath, DateTime.UtcNow);
            return true;
        }

        /// <summary>Pauses or resumes pushing in the given file. Returns 0 done, 1 not saved, 2 minutes not usable.</summary>
        public static int Run(string[] args, bool pause, string path, DateTime nowUtc)
        {
            var minutes = WorkspacePause.DefaultMinutes;
            if (pause && args.Length > 1 && (!int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out minutes) || minutes < 1))
            {
                Console.Error.WriteLine("Usage: VelriRix.exe --pause-push [minutes]   (1 to " + WorkspacePause.MaxMinutes.ToString(CultureInfo.InvariantCulture)
                    + ", default " + WorkspacePause.DefaultMinutes.ToString(CultureInfo.InvariantCulture) + ")");
                return 2;
            }
            var who = Environment.UserDomainName + "\\" + Environment.UserName;
            return AgentCli.SavePause(() =>
            {
                if (pause)
                {
                    var until = nowUtc.AddMinutes(Math.Min(minutes, WorkspacePause.MaxMinutes));
                    WorkspacePause.Replace(path, new JObject
                    {
                        ["untilUtc"] = until.ToString("o", CultureInfo.InvariantCulture),
                        ["pausedAtUtc"] = nowUtc.ToString("o", CultureInfo.InvariantCulture),
                        ["pausedBy"] = who,
                    });
                    logger.Info("Pushing data paused until " + until.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) + " by " + who + ".");
                    Console.Out.WriteLine("Pushing data is paused until " + WorkspacePause.When(until)
                        + ": the scheduled sync is skipped until then and catches up afterwards. Resume early with --resume-push.");
                }
                else if (new PushPause(path).PausedUntilUtc(nowUtc).HasValue)
                {
                    File.Delete(path);
                    logger.Info("Pushing data resumed by " + who + ".");
                    Console.Out.WriteLine("Pushing data resumed: the next scheduled sync sends what changed meanwhile.");
                }
                else
                {
                    if (File.Exists(path)) File.Delete(path);
                    Console.Out.WriteLine("Pushing data was not paused.");
                }
            });
        }

        static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
    }
}
