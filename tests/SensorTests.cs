/*
 * Runs the sensor provider in an in-process WMI host against a text file that the provider reads
 * as the sensor device, and checks listed readings, configuration methods and the monitoring
 * thread's event log alerts. The file is written and handed to the setup step once per test run,
 * while each test starts its own host and disposes it afterwards. SetReading edits one raw reading
 * in that shared file in place, so a test that changes a reading puts it back before it returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using ESM.AS.Provider.WS;
using Wmi;
using Xunit;

namespace ESM.Tests
{
    /// <summary>Part 008 through the WMI host, on the sensor device stand-in and the registry its setup step writes.</summary>
    public class SensorTests : IDisposable
    {
        /// <summary>
        /// Each sensor line holds kind, sensor number, ioctl code, raw reading and two more raw
        /// values, then key=value settings, and SetReading matches on the third token. FAN2 has '-'
        /// where a reading would be, and the first test expects it not to be listed.
        /// </summary>
        static readonly string[] State = {
            "SleepTime=100",
            "water 0 0x810D3FC0 0 0 0 Location=Water1 DeviceType=1",
            "temp 1 0x81063C40 45 0 0 Location=CPU1 DeviceType=0 TempHighMjC=90/85 TempHighMnC=80/75",
            "fan 2 0x810C3E40 40 10 0 Location=FAN1 DeviceType=1 Tuning=60",
            "fan 3 0x810C3E44 - Location=FAN2 DeviceType=1 Tuning=60",
            "volt 4 0x810C3D80 200 180 220 Location=+12V DeviceType=1 Multiplication=60 Addition=0 NominalLevel=12000",
        };
        /// <summary>
        /// Static so that the file is written and setup runs once per process, even though xUnit
        /// builds a new instance for each test.
        /// </summary>
        static string statePath;
        readonly Host host;
        readonly ManagementClass config = new ManagementClass("ESM_SensorConfig");

        public SensorTests()
        {
            TestEnv.Init();
            if (statePath == null)
            {
                statePath = Path.Combine(TestEnv.EsmDir, "sensors.txt");
                File.WriteAllLines(statePath, State);
                SensorSetup.Program.Setup(statePath);
            }
            host = Host.Start(0, typeof(ESM_SensorConfig).Assembly);
        }

        public void Dispose()
        {
            host.Dispose();
        }

        /// <summary>
        /// Throws unless the class has exactly one instance, so every call also checks that count.
        /// </summary>
        static ManagementBaseObject Single(string className)
        {
            return new ManagementClass(className).GetInstances().Cast<ManagementBaseObject>().Single();
        }

        static void SetReading(string ioctl, string reading)
        {
            // Rewrites the whole file, replacing the fourth token on the line whose third token is
            // the ioctl code. The SleepTime line has too few tokens and passes through unchanged,
            // and splitting and joining on single spaces leaves the other lines as they were.
            File.WriteAllLines(statePath, File.ReadAllLines(statePath).Select(line =>
            {
                string[] t = line.Split(' ');
                if (t.Length > 3 && t[2] == ioctl)
                {
                    t[3] = reading;
                }
                return string.Join(" ", t);
            }));
        }

        [Fact]
        public void ListComputesEachSensorFromDeviceAndRegistryAndDropsAMissingSlot()
        {
            ManagementBaseObject temp = Single("ESM_TemperatureSensor");
            // The temperature limits are the first values of TempHighMnC=80/75 (non-critical) and
            // TempHighMjC=90/85 (critical).
            Assert.Equal(new object[] { "CPU1", 45, 80, 90, "OK" }, new[] { temp["Name"], temp["CurrentReading"], temp["UpperThresholdNonCritical"], temp["UpperThresholdCritical"], temp["Status"] });
            ManagementBaseObject fan = Single("ESM_FanSensor");
            // Fan values are raw values times Tuning: 40 × 60 = 2400 and the lower value 10 × 60 =
            // 600. Only FAN1 is listed, since Single would throw on two fans.
            Assert.Equal(new object[] { "FAN1", 2400, 600 }, new[] { fan["Name"], fan["CurrentReading"], fan["LowerThresholdNonCritical"] });
            ManagementBaseObject volt = Single("ESM_VoltageSensor");
            // Voltage is raw × Multiplication + Addition: 200 × 60 + 0 = 12000, and the limits
            // come from the other raw values, 220 × 60 = 13200 and 180 × 60 = 10800.
            Assert.Equal(new object[] { 12000, 13200, 10800, "OK" }, new[] { volt["CurrentReading"], volt["UpperThresholdCritical"], volt["LowerThresholdCritical"], volt["Status"] });
            Assert.Equal("OK", Single("ESM_LiquidLeakageSensor")["Status"]);

            // 230 × 60 = 13800 is above the 13200 critical limit. The finally block writes 200
            // back so the other tests see the first readings.
            SetReading("0x810C3D80", "230");
            try
            {
                Assert.Equal(new object[] { 13800, "Critical" }, new[] { Single("ESM_VoltageSensor")["CurrentReading"], Single("ESM_VoltageSensor")["Status"] });
            }
            finally
            {
                SetReading("0x810C3D80", "200");
            }
        }

        [Fact]
        public void SensorConfigTasksWriteTheRegistryAndReloadTheSensors()
        {
            // Sensor 4 is the voltage line. Turning its monitoring off makes its status Unknown,
            // and the call two lines down turns it back on.
            Assert.Equal(0u, config.InvokeMethod("SetMonitoringSetting", new object[] { 4, false }));
            Assert.Equal(new object[] { false, "Unknown" }, new[] { Single("ESM_VoltageSensor")["Monitoring"], Single("ESM_VoltageSensor")["Status"] });
            Assert.Equal(0u, config.InvokeMethod("SetMonitoringSetting", new object[] { 4, true }));
            Assert.Equal(0u, config.InvokeMethod("SetShutdownSetting", new object[] { 4, false }));
            Assert.Equal(false, Single("ESM_VoltageSensor")["Shutdown"]);
            // Sensor 1, the temperature line, is expected to be refused with uint.MaxValue, as is
            // an other-interval of 3601 below.
            Assert.Equal(uint.MaxValue, config.InvokeMethod("SetShutdownSetting", new object[] { 1, false }));
            Assert.Equal(0u, config.InvokeMethod("SetTemperatureInterval", new object[] { (ushort)30 }));
            Assert.Equal(uint.MaxValue, config.InvokeMethod("SetOtherInterval", new object[] { (ushort)3601 }));
            // The singleton is addressed with key @. ThreadRunning is 0 because this test never
            // starts the monitoring thread.
            ManagementObject singleton = new ManagementObject("ESM_SensorConfig=@");
            Assert.Equal(new object[] { (ushort)30, "1.0.0.0", 0u }, new[] { singleton["TemperatureInterval"], singleton["Version"], singleton["ThreadRunning"] });
        }

        [Fact]
        public void MonitoringRaisesTheTableAlertsStepByStepUntilStopped()
        {
            // A one-second interval keeps the waits below short.
            Assert.Equal(0u, config.InvokeMethod("SetOtherInterval", new object[] { (ushort)1 }));
            Assert.Equal(0u, config.InvokeMethod("StartMonitoringThread", null));
            try
            {
                Assert.Equal(1u, new ManagementObject("ESM_SensorConfig=@")["ThreadRunning"]);
                // Raises the water reading and waits up to 10 s (100 × 100 ms) for two ESMSensor
                // entries, then lowers it and waits for four. The counts include every entry from
                // that source in the log.
                SetReading("0x810D3FC0", "1");
                for (int i = 0; i < 100 && TestEnv.Events("ESMSensor").Length < 2; i++)
                {
                    Thread.Sleep(100);
                }
                SetReading("0x810D3FC0", "0");
                for (int i = 0; i < 100 && TestEnv.Events("ESMSensor").Length < 4; i++)
                {
                    Thread.Sleep(100);
                }
            }
            finally
            {
                // Runs even when a wait or assert fails, so the monitoring thread does not outlive
                // the test.
                Assert.Equal(0u, config.InvokeMethod("StopMonitoringThread", null));
            }
            // The four event IDs must appear in exactly this order, oldest first.
            Assert.Equal(new long[] { 0x800001B0, 0xC00001B1, 0x800001B2, 0x400001B3 }, TestEnv.Events("ESMSensor").Select(e => e.InstanceId));
            Assert.Equal(0u, new ManagementObject("ESM_SensorConfig=@")["ThreadRunning"]);
        }
    }
}
