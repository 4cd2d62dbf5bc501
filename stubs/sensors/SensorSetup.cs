// Stands in for the sensor driver's installer: from the state file of the sensor device stand-in
// (stubs/kernel32/sensor.c) it writes the hardware description the driver's installer leaves in
// HKLM\SYSTEM\CurrentControlSet\services\NECRAS, which ESM.AS.Provider.WS's RegistryUtil reads.
using System;
using System.IO;
using Microsoft.Win32;

namespace SensorSetup
{
    public static class Program
    {
        private const string DriverKey = @"SYSTEM\CurrentControlSet\services\NECRAS";

        /// <summary>SensorSetup.exe [state file]; without one, $ESM_SENSOR_STATE or $EsmDir/sensors.txt, made from the sample when missing.</summary>
        public static int Main(string[] args)
        {
            string path = args.Length > 0 ? args[0] : StatePath();
            if (!File.Exists(path))
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sensors.txt"), path);
                Console.WriteLine("Created " + path + " from the sample.");
            }
            Setup(path);
            Console.WriteLine("Wrote the sensors of " + path + " to HKLM\\" + DriverKey + ".");
            return 0;
        }

        public static string StatePath()
        {
            string path = Environment.GetEnvironmentVariable("ESM_SENSOR_STATE");
            return String.IsNullOrEmpty(path) ? Path.Combine(Environment.GetEnvironmentVariable("EsmDir") ?? ".", "sensors.txt") : path;
        }

        /// <summary>
        /// Line "kind id ioctl reading low high Name=Value...": Sensors\SensorNN gets IoControlCode and the
        /// pairs, except TempHigh*/TempLow*=threshold/recover, which go to ESMAgent\Threshold\&lt;Name&gt;&lt;id&gt;;
        /// a line of pairs only sets values of the Sensors key. Kinds temp, fan, volt and water give
        /// NumberOf&lt;Kind&gt; and &lt;Kind&gt;Offset from the ids of their lines.
        /// </summary>
        public static void Setup(string path)
        {
            Registry.LocalMachine.DeleteSubKeyTree(DriverKey, false);
            string[] kinds = { "Temp", "Fan", "Volt", "Water" };
            int[] first = new int[kinds.Length], last = new int[kinds.Length];
            bool[] seen = new bool[kinds.Length];
            using (RegistryKey sensors = Registry.LocalMachine.CreateSubKey(DriverKey + @"\Sensors"))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    string[] tokens = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (tokens.Length == 0 || tokens[0].StartsWith("#"))
                    {
                        continue;
                    }
                    if (tokens[0].Contains("="))
                    {
                        SetValues(sensors, tokens, -1);
                        continue;
                    }
                    int id = Int32.Parse(tokens[1]);
                    int kind = Array.FindIndex(kinds, k => String.Equals(k, tokens[0], StringComparison.OrdinalIgnoreCase));
                    if (kind >= 0)
                    {
                        first[kind] = seen[kind] ? Math.Min(first[kind], id) : id;
                        last[kind] = seen[kind] ? Math.Max(last[kind], id) : id;
                        seen[kind] = true;
                    }
                    using (RegistryKey sensor = sensors.CreateSubKey("Sensor" + id.ToString("00")))
                    {
                        sensor.SetValue("IoControlCode", unchecked((int)Convert.ToUInt32(tokens[2], 16)));
                        SetValues(sensor, tokens, id);
                    }
                }
                for (int i = 0; i < kinds.Length; i++)
                {
                    sensors.SetValue("NumberOf" + kinds[i], seen[i] ? last[i] - first[i] + 1 : 0);
                    sensors.SetValue(kinds[i] + "Offset", first[i]);
                }
            }
        }

        private static void SetValues(RegistryKey key, string[] tokens, int id)
        {
            foreach (string token in tokens)
            {
                int eq = token.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }
                string name = token.Substring(0, eq), value = token.Substring(eq + 1);
                if (name.StartsWith("TempHigh") || name.StartsWith("TempLow"))
                {
                    string[] pair = value.Split('/');
                    using (RegistryKey threshold = Registry.LocalMachine.CreateSubKey(DriverKey + @"\ESMAgent\Threshold\" + name + id))
                    {
                        threshold.SetValue("Threshold", Int32.Parse(pair[0]));
                        threshold.SetValue(name.StartsWith("TempHigh") ? "LowWater" : "HighWater", Int32.Parse(pair[1]));
                    }
                    continue;
                }
                int number;
                key.SetValue(name, Int32.TryParse(value, out number) ? (object)number : value);
            }
        }
    }
}
