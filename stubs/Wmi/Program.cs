// Stands in for the WMI service and wmic: `serve` runs the provider host; get/list/call/set are the client commands.
using System;
using System.Collections.Generic;
using System.Management;
using System.Threading;

namespace Wmi
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.Error.WriteLine("not yet");
            return 2;
        }
    }
}
