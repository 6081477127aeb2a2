// Stand-in for the module behind the Mobile Broadband API: the EM8695 as one plain text file
// whose path is in the MBN_MODULE_FILE environment variable. The QMI and WMI stand-ins and the
// fastboot stand-in read the same file. Its form (README, "The module file"):
//   [module]        InterfaceID, ReadyState, HomeProvider, MaxCommandSize   (key = value)
//   [qmi]           the values the QMI library reports                      (key = value)
//   [at COMMAND]    the reply lines to one AT command
//   [wmi CLASS]     one WMI instance of CLASS                               (key = value)
// Lines starting with # are comments. Beside the file, FILE.state holds "fastboot" while the
// module is held in boot mode, and FILE.flashed lists what fastboot flashed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MbnApi
{
    public static class SimulatedModule
    {
        private static readonly object sync = new object();
        private static string loadedText;
        private static List<KeyValuePair<string, List<string>>> sections = new List<KeyValuePair<string, List<string>>>();
        private static readonly Dictionary<string, string> changed = new Dictionary<string, string>();
        private static MbnInterface current;
        private static bool wasPresent;
        private static bool watching;
        private static readonly Timer watcher = new Timer(_ => Watch(), null, 300, 300);

        public static string FilePath
        {
            get { return Environment.GetEnvironmentVariable("MBN_MODULE_FILE") ?? string.Empty; }
        }

        public static string StatePath
        {
            get { return FilePath + ".state"; }
        }

        public static string FlashedPath
        {
            get { return FilePath + ".flashed"; }
        }

        public static bool InBootHold
        {
            get { return File.Exists(StatePath) && File.ReadAllText(StatePath).Trim() == "fastboot"; }
        }

        /// <summary>The module's MBN interface, or null when the file names none or the module is in boot-hold.</summary>
        internal static MbnInterface Interface
        {
            get
            {
                string id = Value("module", "InterfaceID");
                if (string.IsNullOrEmpty(id) || InBootHold)
                {
                    return null;
                }
                lock (sync)
                {
                    if (current == null || current.InterfaceID != id)
                    {
                        current = new MbnInterface { InterfaceID = id };
                    }
                    return current;
                }
            }
        }

        internal static MBN_READY_STATE ReadyState
        {
            get
            {
                string state = Value("module", "ReadyState") ?? "MBN_READY_STATE_INITIALIZED";
                if (!state.StartsWith("MBN_READY_STATE_"))
                {
                    state = "MBN_READY_STATE_" + state;
                }
                return (MBN_READY_STATE)Enum.Parse(typeof(MBN_READY_STATE), state, true);
            }
        }

        /// <summary>The lines of every section named "kind" or "kind NAME", with NAME.</summary>
        public static List<KeyValuePair<string, List<string>>> Sections(string kind)
        {
            lock (sync)
            {
                Load();
                return sections.Where(s => s.Key == kind || s.Key.StartsWith(kind + " "))
                               .Select(s => new KeyValuePair<string, List<string>>(s.Key.Substring(kind.Length).Trim(), s.Value))
                               .ToList();
            }
        }

        /// <summary>The key = value pairs of one section's lines.</summary>
        public static List<KeyValuePair<string, string>> Pairs(List<string> lines)
        {
            List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>();
            foreach (string line in lines)
            {
                int eq = line.IndexOf('=');
                if (eq > 0)
                {
                    pairs.Add(new KeyValuePair<string, string>(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim()));
                }
            }
            return pairs;
        }

        /// <summary>Every value of a key in a key = value section, changed values first.</summary>
        public static List<string> Values(string section, string key)
        {
            lock (sync)
            {
                if (changed.TryGetValue(section + "/" + key, out string value))
                {
                    return new List<string> { value };
                }
                return Sections(section).Where(s => s.Key == string.Empty)
                                        .SelectMany(s => Pairs(s.Value))
                                        .Where(p => string.Compare(p.Key, key, StringComparison.OrdinalIgnoreCase) == 0)
                                        .Select(p => p.Value).ToList();
            }
        }

        public static string Value(string section, string key)
        {
            return Values(section, key).FirstOrDefault();
        }

        /// <summary>Changes a value on the running module until the file itself changes.</summary>
        public static void Set(string section, string key, string value)
        {
            lock (sync)
            {
                Load();
                changed[section + "/" + key] = value;
            }
        }

        /// <summary>
        /// The module's reply to an AT command: the file's lines for it, or ERROR. A reset or
        /// boot-hold that the module accepts acts on the module.
        /// </summary>
        public static List<string> AtReply(string command)
        {
            List<string> reply = Sections("at").Where(s => string.Compare(s.Key, command, StringComparison.OrdinalIgnoreCase) == 0)
                                               .Select(s => s.Value).FirstOrDefault();
            if (reply == null)
            {
                return new List<string> { "ERROR" };
            }
            if (reply.Contains("OK"))
            {
                if (string.Compare(command, "at!reset", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    Reset();
                }
                else if (string.Compare(command, "at!boothold", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    BootHold();
                }
            }
            return reply;
        }

        /// <summary>The module resets: it leaves, comes back and reports its ready state.</summary>
        public static void Reset()
        {
            IMbnInterface old = Interface;
            Task.Run(async () =>
            {
                await Task.Delay(200);
                if (old != null)
                {
                    ConnectionPoint.Raise<IMbnInterfaceManagerEvents>(sink => sink.OnInterfaceRemoval(old));
                }
                await Task.Delay(500);
                Arrive();
            });
        }

        /// <summary>The module restarts into fastboot mode and leaves the MBN interfaces.</summary>
        public static void BootHold()
        {
            IMbnInterface old = Interface;
            File.WriteAllText(StatePath, "fastboot");
            lock (sync)
            {
                wasPresent = false;
            }
            if (old != null)
            {
                Task.Run(() => ConnectionPoint.Raise<IMbnInterfaceManagerEvents>(sink => sink.OnInterfaceRemoval(old)));
            }
        }

        private static void Arrive()
        {
            IMbnInterface mbnInterface = Interface;
            lock (sync)
            {
                wasPresent = mbnInterface != null;
            }
            if (mbnInterface != null)
            {
                ConnectionPoint.Raise<IMbnInterfaceManagerEvents>(sink => sink.OnInterfaceArrival(mbnInterface));
                ConnectionPoint.Raise<IMbnInterfaceEvents>(sink => sink.OnReadyStateChange(mbnInterface));
                ConnectionPoint.Raise<IMbnInterfaceEvents>(sink => sink.OnHomeProviderAvailable(mbnInterface));
            }
        }

        /// <summary>
        /// Raises the events of a module that comes back from fastboot, or of a module file that
        /// was changed.
        /// </summary>
        private static void Watch()
        {
            try
            {
                bool fileChanged;
                lock (sync)
                {
                    string before = loadedText;
                    Load();
                    fileChanged = before != null && before != loadedText;
                }
                bool present = Interface != null;
                bool arrived;
                lock (sync)
                {
                    arrived = watching && present && !wasPresent;
                    wasPresent = present;
                    watching = true;
                }
                if (arrived)
                {
                    Arrive();
                }
                else if (fileChanged && present)
                {
                    IMbnInterface mbnInterface = Interface;
                    ConnectionPoint.Raise<IMbnInterfaceEvents>(sink => sink.OnReadyStateChange(mbnInterface));
                }
            }
            catch (Exception)
            {
                // A module file being written is read again on the next tick.
            }
        }

        private static void Load()
        {
            string text = File.Exists(FilePath) ? File.ReadAllText(FilePath) : string.Empty;
            if (text == loadedText)
            {
                return;
            }
            loadedText = text;
            changed.Clear();
            List<KeyValuePair<string, List<string>>> parsed = new List<KeyValuePair<string, List<string>>>();
            List<string> lines = null;
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                string trimmed = line.Trim();
                if (trimmed.Length == 0 || trimmed.StartsWith("#"))
                {
                    continue;
                }
                if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                {
                    lines = new List<string>();
                    parsed.Add(new KeyValuePair<string, List<string>>(trimmed.Substring(1, trimmed.Length - 2).Trim(), lines));
                }
                else if (lines != null)
                {
                    lines.Add(line.TrimEnd());
                }
            }
            sections = parsed;
        }
    }
}
