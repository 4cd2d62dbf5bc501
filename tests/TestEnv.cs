using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ESM.Tests
{
    /// <summary>
    /// Points EsmDir, the registry and the event log at one temporary folder for the whole test run,
    /// with the data files of the build copied into its bin folder.
    /// </summary>
    public static class TestEnv
    {
        static readonly object sync = new object();
        static string dir;

        public static string EsmDir { get { Init(); return dir; } }

        public static void Init()
        {
            lock (sync)
            {
                if (dir != null)
                {
                    return;
                }
                string root = Path.Combine(Path.GetTempPath(), "esmtest-" + Guid.NewGuid().ToString("N"));
                string bin = AppDomain.CurrentDomain.BaseDirectory;
                foreach (string file in Directory.GetFiles(bin, "*", SearchOption.AllDirectories))
                {
                    string ext = Path.GetExtension(file).ToLowerInvariant();
                    if (ext == ".xml" || ext == ".csv")
                    {
                        string target = Path.Combine(root, "bin", file.Substring(bin.Length).TrimStart('/'));
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        File.Copy(file, target);
                    }
                }
                Directory.CreateDirectory(Path.Combine(root, "log"));
                Environment.SetEnvironmentVariable("EsmDir", root);
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(root, "registry"));
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(root, "eventlog"));
                dir = root;
            }
        }

        /// <summary>
        /// The entries of the Application event log written by the source, oldest first.
        /// </summary>
        public static EventLogEntry[] Events(string source)
        {
            Init();
            if (!EventLog.Exists("Application"))
            {
                return new EventLogEntry[0];
            }
            for (int i = 0; ; i++)
            {
                // Mono reads an entry that a monitor thread is still writing as null: read again.
                try
                {
                    using (EventLog log = new EventLog("Application"))
                    {
                        return log.Entries.Cast<EventLogEntry>().Where(e => e.Source == source).ToArray();
                    }
                }
                catch (NullReferenceException) when (i < 10)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
        }
    }
}
