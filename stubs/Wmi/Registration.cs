// Stands in for WMI's provider registration: the assemblies installed by DefaultManagementInstaller, one path a line.
using System;
using System.Collections.Generic;
using System.IO;

namespace Wmi
{
    /// <summary>
    /// Unlike WMI, which records installed providers in its repository, this stub keeps only a text
    /// file of full assembly paths, one per line.
    /// </summary>
    public static class Registration
    {
        /// <summary>$EsmDir/wmi/registered.txt</summary>
        public static string FilePath
        {
            get
            {
                string esmDir = Environment.GetEnvironmentVariable("EsmDir")
                    ?? Path.GetDirectoryName(Path.GetDirectoryName(typeof(Registration).Assembly.Location));
                return Path.Combine(Path.Combine(esmDir, "wmi"), "registered.txt");
            }
        }

        public static List<string> List()
        {
            List<string> paths = new List<string>();
            if (File.Exists(FilePath))
            {
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    if (line.Trim().Length > 0)
                    {
                        paths.Add(line.Trim());
                    }
                }
            }
            return paths;
        }

        public static void Add(string assemblyPath)
        {
            Remove(assemblyPath);
            List<string> paths = List();
            paths.Add(Path.GetFullPath(assemblyPath));
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, paths.ToArray());
        }

        public static void Remove(string assemblyPath)
        {
            List<string> paths = List();
            if (paths.RemoveAll(p => p == Path.GetFullPath(assemblyPath)) > 0)
            {
                File.WriteAllLines(FilePath, paths.ToArray());
            }
        }
    }
}
