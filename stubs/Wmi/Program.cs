// Stands in for the WMI service and wmic: `serve` runs the provider host; get/list/call/set are the client commands.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Threading;

namespace Wmi
{
    public static class Program
    {
        private const string Usage = @"usage: Wmi.exe serve                        run the host (port: ESM_WMI_PORT)
       Wmi.exe get PATH                     all properties of one instance (Class=@, Class.Key=value)
       Wmi.exe list CLASS                   every instance of a class
       Wmi.exe call PATH-or-CLASS METHOD [name=value ...]
       Wmi.exe set PATH name=value ...";

        public static int Main(string[] args)
        {
            try
            {
                // Unlike wmic, whose commands take forms such as "path CLASS get", this stub takes
                // a verb followed by a WMI object path or class name, as the usage text shows.
                switch (args.Length > 0 ? args[0] : "")
                {
                    case "serve":
                        return Serve();
                    case "get":
                        ManagementObject instance = new ManagementObject(args[1]);
                        instance.Get();
                        Print(instance);
                        return 0;
                    case "list":
                        string separator = "";
                        foreach (ManagementObject each in new ManagementClass(args[1]).GetInstances())
                        {
                            Console.Write(separator);
                            Print(each);
                            separator = Environment.NewLine;
                        }
                        return 0;
                    case "call":
                        ManagementObject target = args[1].Contains("=") ? new ManagementObject(args[1]) : new ManagementClass(args[1]);
                        ManagementBaseObject inParameters = new ManagementBaseObject();
                        foreach (string pair in args.Skip(3))
                        {
                            inParameters[pair.Split('=')[0]] = pair.Substring(pair.IndexOf('=') + 1);
                        }
                        Print(target.InvokeMethod(args[2], inParameters, null));
                        return 0;
                    case "set":
                        ManagementObject changed = new ManagementObject(args[1]);
                        foreach (string pair in args.Skip(2))
                        {
                            changed[pair.Split('=')[0]] = pair.Substring(pair.IndexOf('=') + 1);
                        }
                        changed.Put();
                        changed.Get();
                        Print(changed);
                        return 0;
                }
            }
            catch (ManagementException e)
            {
                Console.Error.WriteLine("ERROR 0x{0:X8}: {1}", (int)e.ErrorCode, e.Message);
                return 1;
            }
            catch (IndexOutOfRangeException)
            {
            }
            Console.Error.WriteLine(Usage);
            return 2;
        }

        /// <summary>Loads each registered provider assembly (one that fails is logged and skipped) and serves until killed.</summary>
        private static int Serve()
        {
            // Unlike the WMI service, which clients reach through COM, this host listens on a
            // loopback TCP port from Client.Port and runs in the foreground; the infinite sleep
            // keeps it alive until the process is killed.
            Host host = Host.Start(Client.Port);
            host.RegisterInstalled();
            Console.WriteLine("WMI host listening on 127.0.0.1:{0}", host.Port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private static void Print(ManagementBaseObject values)
        {
            foreach (KeyValuePair<string, object> kv in values.props.Where(kv => !kv.Key.StartsWith("__")))
            {
                Console.WriteLine("{0}={1}", kv.Key, Text(kv.Value));
            }
        }

        private static string Text(object value)
        {
            IEnumerable list = value as IEnumerable;
            return list != null && !(value is string)
                ? "{" + string.Join(",", list.Cast<object>().Select(Text)) + "}"
                : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
