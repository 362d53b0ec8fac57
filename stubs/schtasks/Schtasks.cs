// Stands in for Windows' schtasks.exe (Task Scheduler), over a folder of task files:
// "$STUBS_STATE/tasks" (without STUBS_STATE: ${XDG_DATA_HOME:-~/.local/share}/cleanlite-stubs/tasks).
//
// Task file: one per task, any name ending in .task (created ones are named from the task
// name, e.g. "\MyApp\Updater" -> MyApp_Updater.task), UTF-8, one name=value per line:
//   name=\MyApp\Updater                      task path, with the leading backslash
//   author=alice                             Author column (create writes Environment.UserName)
//   command="C:\Program Files\MyApp\up.exe" /silent    Task To Run column
//   state=Ready                              Ready or Disabled
//   trigger=At logon time                    Schedule Type: At logon time, At system start up or Daily
// Tasks by other authors (e.g. author=Microsoft Corporation, name=\Microsoft\Windows\...) are
// seeded by writing such a file directly.
//
// Commands (switches are case-insensitive, as on Windows):
//   schtasks /query /fo csv /v [/nh]   verbose CSV, UTF-8, CRLF, every field quoted, 28 columns
//                                      (see Columns); as Windows does, the header line comes
//                                      again before each task folder's rows, and /nh drops it.
//   schtasks /create /tn NAME /tr CMD /sc ONLOGON|ONSTART|DAILY [/f]
//   schtasks /change /tn NAME /enable | /disable
//   schtasks /delete /tn NAME [/f]
// Exit code 0 on success; 1 with "ERROR: ..." on stderr otherwise.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CleanLiteStubs
{
    public static class Schtasks
    {
        private static readonly string[] Columns =
        {
            "HostName", "TaskName", "Next Run Time", "Status", "Logon Mode", "Last Run Time", "Last Result",
            "Author", "Task To Run", "Start In", "Comment", "Scheduled Task State", "Idle Time",
            "Power Management", "Run As User", "Delete Task If Not Rescheduled",
            "Stop Task If Runs X Hours and X Mins", "Schedule", "Schedule Type", "Start Time", "Start Date",
            "End Date", "Days", "Months", "Repeat: Every", "Repeat: Until: Time", "Repeat: Until: Duration",
            "Repeat: Stop If Still Running"
        };

        private class TaskFile
        {
            public string Path;
            public Dictionary<string, string> Fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            public string Get(string key, string fallback)
            {
                string v;
                return Fields.TryGetValue(key, out v) && v.Length > 0 ? v : fallback;
            }
        }

        public static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            Dictionary<string, string> opts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < args.Length; i++)
            {
                if (!args[i].StartsWith("/")) return Fail("ERROR: Invalid argument/option - '" + args[i] + "'.");
                string key = args[i].ToLowerInvariant();
                // Only /tn, /tr, /sc and /fo take a value here. Any other switch, such as /st or
                // /ru, is stored as a bare flag, and the value after it then fails as an invalid
                // argument. Windows accepts those switches with their values.
                bool takesValue = key == "/tn" || key == "/tr" || key == "/sc" || key == "/fo";
                if (takesValue)
                {
                    if (i + 1 >= args.Length) return Fail("ERROR: Missing value for option '" + args[i] + "'.");
                    opts[key] = args[++i];
                }
                else
                {
                    opts[key] = string.Empty;
                }
            }

            string dir = TasksDir();
            Directory.CreateDirectory(dir);
            if (opts.ContainsKey("/query")) return Query(dir, opts);
            if (opts.ContainsKey("/create")) return Create(dir, opts);
            if (opts.ContainsKey("/change")) return Change(dir, opts);
            if (opts.ContainsKey("/delete")) return Delete(dir, opts);
            return Fail("ERROR: Invalid syntax.\nType \"SCHTASKS /?\" for usage.");
        }

        private static int Fail(string message)
        {
            Console.Error.WriteLine(message);
            return 1;
        }

        private static string TasksDir()
        {
            string state = Environment.GetEnvironmentVariable("STUBS_STATE");
            if (string.IsNullOrEmpty(state))
            {
                string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
                if (string.IsNullOrEmpty(data)) data = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "/tmp", ".local/share");
                state = Path.Combine(data, "cleanlite-stubs");
            }
            return Path.Combine(state, "tasks");
        }

        /// <summary>"MyApp\Updater" and "\MyApp\Updater" name the same task.</summary>
        private static string FullName(string name)
        {
            return name.StartsWith("\\") ? name : "\\" + name;
        }

        private static List<TaskFile> LoadAll(string dir)
        {
            List<TaskFile> tasks = new List<TaskFile>();
            foreach (string path in Directory.GetFiles(dir, "*.task"))
            {
                TaskFile t = new TaskFile { Path = path };
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0) t.Fields[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
                if (t.Get("name", "").Length > 0)
                {
                    t.Fields["name"] = FullName(t.Fields["name"]);
                    tasks.Add(t);
                }
            }
            return tasks;
        }

        private static TaskFile Find(string dir, string name)
        {
            string full = FullName(name);
            return LoadAll(dir).FirstOrDefault(t => string.Equals(t.Get("name", ""), full, StringComparison.OrdinalIgnoreCase));
        }

        private static void Save(TaskFile t)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string key in new[] { "name", "author", "command", "state", "trigger" })
            {
                sb.Append(key).Append('=').Append(t.Get(key, "")).Append('\n');
            }
            File.WriteAllText(t.Path, sb.ToString(), new UTF8Encoding(false));
        }

        private static string Csv(IEnumerable<string> cells)
        {
            return string.Join(",", cells.Select(c => "\"" + c.Replace("\"", "\"\"") + "\""));
        }

        private static int Query(string dir, Dictionary<string, string> opts)
        {
            string format;
            if (!opts.TryGetValue("/fo", out format) || !format.Equals("csv", StringComparison.OrdinalIgnoreCase) || !opts.ContainsKey("/v"))
            {
                // Windows also answers /query in its table and list formats and without /v. This
                // stub fails on anything but verbose CSV.
                return Fail("ERROR: This stand-in only answers /query /fo csv /v [/nh].");
            }
            bool header = !opts.ContainsKey("/nh");
            string host = Environment.MachineName;
            string user = Environment.UserName;
            StringBuilder sb = new StringBuilder();
            // Windows lists the tasks folder by folder, each folder with its own header line.
            var folders = LoadAll(dir)
                .GroupBy(t => { string n = t.Get("name", ""); return n.Substring(0, n.LastIndexOf('\\') + 1); }, StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase);
            foreach (var folder in folders)
            {
                if (header) sb.Append(Csv(Columns)).Append("\r\n");
                foreach (TaskFile t in folder.OrderBy(x => x.Get("name", ""), StringComparer.OrdinalIgnoreCase))
                {
                    bool enabled = !t.Get("state", "Ready").Equals("Disabled", StringComparison.OrdinalIgnoreCase);
                    string trigger = t.Get("trigger", "At logon time");
                    bool daily = trigger.Equals("Daily", StringComparison.OrdinalIgnoreCase);
                    // Next Run Time is N/A for every task, even daily ones. Last Run Time and Last
                    // Result are the same fixed pair for every task. Run As User is always the
                    // current user. Windows fills all of these from each task's own data.
                    sb.Append(Csv(new[]
                    {
                        host, t.Get("name", ""), "N/A", enabled ? "Ready" : "Disabled", "Interactive/Background",
                        "11/30/1999 12:00:00 AM", "267011", t.Get("author", "N/A"), t.Get("command", "N/A"), "N/A", "N/A",
                        enabled ? "Enabled" : "Disabled", "Disabled", "Stop On Battery Mode, No Start On Batteries", user,
                        "Disabled", "72:00:00", "Scheduling data is not available in this format.", trigger, "N/A", "N/A",
                        "N/A", daily ? "Every 1 day(s)" : "N/A", "N/A", daily ? "Disabled" : "N/A", daily ? "Disabled" : "N/A",
                        "Disabled", "Disabled"
                    })).Append("\r\n");
                }
            }
            Console.Out.Write(sb.ToString());
            return 0;
        }

        private static int Create(string dir, Dictionary<string, string> opts)
        {
            string name, command, schedule;
            if (!opts.TryGetValue("/tn", out name) || !opts.TryGetValue("/tr", out command) || !opts.TryGetValue("/sc", out schedule))
            {
                return Fail("ERROR: Invalid syntax. Mandatory option '/tn', '/tr' or '/sc' is missing.\nType \"SCHTASKS /CREATE /?\" for usage.");
            }
            string trigger;
            switch (schedule.ToUpperInvariant())
            {
                case "ONLOGON": trigger = "At logon time"; break;
                case "ONSTART": trigger = "At system start up"; break;
                case "DAILY": trigger = "Daily"; break;
                // Windows also accepts MINUTE, HOURLY, WEEKLY, MONTHLY, ONCE, ONIDLE and ONEVENT.
                // This stub knows only these three schedule types.
                default: return Fail("ERROR: Invalid value for /SC option: '" + schedule + "'.");
            }

            TaskFile t = Find(dir, name);
            if (t != null && !opts.ContainsKey("/f")) return Fail("ERROR: Cannot create a file when that file already exists.");
            if (t == null)
            {
                string baseName = new string(FullName(name).Substring(1).Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '.' ? c : '_').ToArray());
                string path = Path.Combine(dir, baseName + ".task");
                for (int n = 2; File.Exists(path); n++) path = Path.Combine(dir, baseName + "_" + n + ".task");
                t = new TaskFile { Path = path };
            }
            t.Fields["name"] = FullName(name);
            t.Fields["author"] = Environment.UserName;
            t.Fields["command"] = command;
            t.Fields["state"] = "Ready";
            t.Fields["trigger"] = trigger;
            Save(t);
            Console.WriteLine("SUCCESS: The scheduled task \"" + name + "\" has successfully been created.");
            return 0;
        }

        private static int Change(string dir, Dictionary<string, string> opts)
        {
            string name;
            bool enable = opts.ContainsKey("/enable");
            bool disable = opts.ContainsKey("/disable");
            if (!opts.TryGetValue("/tn", out name) || enable == disable)
            {
                return Fail("ERROR: Invalid syntax.\nType \"SCHTASKS /CHANGE /?\" for usage.");
            }
            TaskFile t = Find(dir, name);
            if (t == null) return Fail("ERROR: The system cannot find the file specified.");
            // Only the enabled state changes here. A /tr given together with /enable or /disable
            // is ignored, and /tr alone is rejected above, whereas Windows changes the task's
            // command.
            t.Fields["state"] = enable ? "Ready" : "Disabled";
            Save(t);
            Console.WriteLine("SUCCESS: The parameters of scheduled task \"" + name + "\" have been changed.");
            return 0;
        }

        private static int Delete(string dir, Dictionary<string, string> opts)
        {
            string name;
            if (!opts.TryGetValue("/tn", out name)) return Fail("ERROR: Invalid syntax.\nType \"SCHTASKS /DELETE /?\" for usage.");
            TaskFile t = Find(dir, name);
            if (t == null) return Fail("ERROR: The system cannot find the file specified.");
            // The file is deleted whether or not /f was given. Without /f, Windows asks for Y/N
            // confirmation first.
            File.Delete(t.Path);
            Console.WriteLine("SUCCESS: The scheduled task \"" + name + "\" was successfully deleted.");
            return 0;
        }
    }
}
