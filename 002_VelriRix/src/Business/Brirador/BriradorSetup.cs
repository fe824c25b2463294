using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VelriRix.Business.Brirador
{
    /// <summary>
    /// A named group of tables that may be served.
    /// </summary>
    public sealed class TableGroup
    {
        public TableGroup(string name, params string[] tables)
        {
            Name = name;
            Tables = tables.ToList();
        }

        public string Name { get; private set; }
        public List<string> Tables { get; private set; }

        /// <summary>The normalised table names, without the ones that do not normalise.</summary>
        public IEnumerable<string> Canonical
        {
            get { return Tables.Select(SqlGuard.NormalizeTableName).Where(t => t != null); }
        }

        public override string ToString()
        {
            return Name + "  (" + string.Join(", ", Tables) + ")";
        }
    }

    /// <summary>
    /// Which workspaces are paused, and until when, as kept in a small JSON file.
    /// </summary>
    public sealed class WorkspacePause
    {
        public const string FileName = "workspace-pause.json";
        public const int DefaultMinutes = 60;

        /// <summary>A week, and no further.</summary>
        public const int MaxMinutes = 7 * 24 * 60;

        /// <summary>What Settings offers, in minutes.</summary>
        public static readonly int[] Choices = new[] { 15, 60, 240, 24 * 60 };

        readonly string path;

        public WorkspacePause(string path)
        {
            this.path = path;
        }

        /// <summary>Beside the installed agent.</summary>
        public static string DefaultPath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName); }
        }

        /// <summary>In the folder of the given setup file.</summary>
        public static string BesideSetup(string setupPath)
        {
            return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(setupPath)), FileName);
        }

        /// <summary>
        /// Which workspaces are paused, as workspace id to the UTC moment each may serve again,
        /// with the ended ones left out. A row without a readable resume time is logged and served.
        /// </summary>
        public Dictionary<string, DateTime> PausedUntilUtc(DateTime nowUtc)
        {
            var result = new Dictionary<string, DateTime>(StringComparer.Ordinal);
            var entries = Read();
            if (entries == null) return result;

            foreach (var entry in entries.Properties())
            {
                var until = UntilOf(entry.Value);
                if (!until.HasValue)
                    logger.Error("workspace-pause.json: workspace " + entry.Name + " has no readable untilUtc; it is served.");
                else if (until.Value > nowUtc)
                    result[entry.Name] = until.Value;
            }
            return result;
        }

        /// <summary>One workspace's pause, or null when it is not paused.</summary>
        public DateTime? PausedUntilUtc(string workspaceId, DateTime nowUtc)
        {
            DateTime until;
            if (workspaceId == null || !PausedUntilUtc(nowUtc).TryGetValue(workspaceId.Trim(), out until))
                return null;
            return until;
        }

        /// <summary>Pause a workspace for the given number of minutes, and say whose decision it was.</summary>
        /// <param name="by">Who asked.</param>
        public DateTime Pause(string workspaceId, int minutes, DateTime nowUtc, string by)
        {
            if (String.IsNullOrWhiteSpace(workspaceId))
                throw new ArgumentException("A workspace id is needed.", "workspaceId");
            var until = nowUtc.AddMinutes(Math.Max(1, Math.Min(minutes, MaxMinutes)));

            Write(nowUtc, entries => {
                entries[workspaceId.Trim()] = new JObject {
                    ["untilUtc"] = until.ToString("o", CultureInfo.InvariantCulture),
                    ["pausedAtUtc"] = nowUtc.ToString("o", CultureInfo.InvariantCulture),
                    ["pausedBy"] = by,
                };
            });
            logger.Info("Brirador: workspace " + workspaceId.Trim() + " paused until " + until.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) + " by " + by + ".");
            return until;
        }

        /// <summary>Allow picking a workspace up again.</summary>
        public bool Resume(string workspaceId, DateTime nowUtc, string by)
        {
            if (workspaceId == null || !PausedUntilUtc(workspaceId, nowUtc).HasValue) return false;
            Write(nowUtc, entries => entries.Remove(workspaceId.Trim()));
            logger.Info("Brirador: workspace " + workspaceId.Trim() + " resumed by " + by + ".");
            return true;
        }

        /// <summary>The local time of a pause's end, with the weekday when it is not today.</summary>
        public static string When(DateTime untilUtc)
        {
            var local = untilUtc.ToLocalTime();
            var time = local.ToString("t", CultureInfo.CurrentCulture);
            return local.Date == DateTime.Now.Date
                ? time
                : local.ToString("ddd", CultureInfo.CurrentCulture) + " " + time;
        }

        /// <summary>How long a pause lasts, in words.</summary>
        public static string Length(int minutes)
        {
            if (minutes % (24 * 60) == 0) return Plural(minutes / (24 * 60), "day");
            if (minutes % DefaultMinutes == 0) return Plural(minutes / DefaultMinutes, "hour");
            return Plural(minutes, "minute");
        }

        static string Plural(int count, string unit)
        {
            return count.ToString(CultureInfo.InvariantCulture) + " " + unit + (count == 1 ? "" : "s");
        }

        JObject Read()
        {
            try
            {
                if (!File.Exists(path)) return null;
                var root = BriradorAgentConfig.ParseJson(File.ReadAllText(path)) as JObject;
                var entries = root == null ? null : root["workspaces"] as JObject;
                if (entries == null) logger.Error("workspace-pause.json has no \"workspaces\"; every workspace is served.");
                return entries;
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is JsonException)
            {
                logger.Error("workspace-pause.json could not be read (" + error.GetType().Name + "); every workspace is served.");
                return null;
            }
        }

        // The resume time of one row in UTC, or null when the row has none that reads.
        internal static DateTime? UntilOf(JToken entry)
        {
            var value = entry is JObject && entry["untilUtc"] != null && entry["untilUtc"].Type == JTokenType.String
                ? (string)entry["untilUtc"] : null;
            DateTime until;
            if (value == null || !DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out until))
                return null;
            return until.ToUniversalTime();
        }

        // Keeps only the pauses still running, applies the change, and replaces the file atomically;
        // with nothing left the file is deleted.
        void Write(DateTime nowUtc, Action<JObject> change)
        {
            var entries = new JObject();
            var root = Read();
            if (root != null)
                foreach (var entry in root.Properties())
                {
                    var until = UntilOf(entry.Value);
                    if (until.HasValue && until.Value > nowUtc) entries[entry.Name] = entry.Value.DeepClone();
                }
            change(entries);

            if (!entries.HasValues) { if (File.Exists(path)) File.Delete(path); return; }
            Replace(path, new JObject { ["workspaces"] = entries });
        }

        // Writes the new content beside the file, then replaces the file atomically.
        internal static void Replace(string path, JObject root)
        {
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temp,
                root.ToString(Formatting.Indented),
                new UTF8Encoding(false));
            if (File.Exists(path))
                File.Replace(temp, path, null);
            else
                File.Move(temp, path);
        }

        static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
    }
}
