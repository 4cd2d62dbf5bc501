/*
 * Polls one sensor type in a loop: each pass sleeps for the configured sampling interval, then
 * asks that type's sensor class to refresh its instance data. MonitorSensorStatus is meant to run
 * on its own thread, and a ThreadInterruptedException is the only way out of its loop. Every other
 * exception in a pass is swallowed, so one failed refresh does not stop monitoring. The interval
 * is read again on every pass, so a changed setting takes effect from the next sleep. The static
 * IsEnable flag is shared by all instances.
 */
using System;
using System.Management.Instrumentation;
using System.Threading;
using ESM.AS.Common.TraceLog;

namespace ESM.AS.Provider.WS
{
    public class Monitoring
    {
        /// <summary>
        /// Logging control
        /// </summary>
        private static TraceLogWS log = TraceLogWS.GetInstance();

        /// <summary>
        /// Register registry operation
        /// </summary>
        private static IRegistryUtil registryUtil = RegistryUtil.GetInstace();

        /// <summary>
        /// Monitoring Enable
        /// </summary>
        private static bool isEnable = false;

        /// <summary>
        /// 監視可否
        /// </summary>
        public static bool IsEnable
        {
            get { return isEnable; }
            set { isEnable = value; }
        }

        /// <summary>
        /// Monitoring sensor type
        /// </summary>
        private ESM_Sensor.SensorType monitoringSensorType;

        /// <summary>
        /// 指定したセンサの監視を行うオブジェクトを初期化する。
        /// </summary>
        /// <param name="sensorType">対象センサ</param>
        public Monitoring(ESM_Sensor.SensorType sensorType)
        {
            monitoringSensorType = sensorType;
        }

        /// <summary>
        /// センサ状態の更新を行う。
        /// </summary>
        public void MonitorSensorStatus()
        {
            try
            {
                // Thread.Interrupt wakes the sleep in WaitSamplingTime with
                // ThreadInterruptedException, which UpdateSensorData rethrows so it reaches the
                // catch below.
                while (true)
                {
                    UpdateSensorData();
                }
            }
            catch (ThreadInterruptedException) 
            {
                // Written once, when the monitoring thread leaves its loop.
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.INFO, monitoringSensorType + " monitorning stops");
            }
        }

        /// <summary>
        /// 指定したセンサの状態を更新を行う
        /// </summary>
        private void UpdateSensorData() 
        {
            try
            {             
                WaitSamplingTime();

                // A sensor type with no case here still sleeps on every pass but is never
                // refreshed.
                switch (monitoringSensorType)
                {
                    case ESM_Sensor.SensorType.Temperature:
                        ESM_TemperatureSensor.UpdateInstance();
                        break;

                    case ESM_Sensor.SensorType.Fan:
                        ESM_FanSensor.UpdateInstance();
                        break;

                    case ESM_Sensor.SensorType.Voltage:
                        ESM_VoltageSensor.UpdateInstance();
                        break;

                    case ESM_Sensor.SensorType.LiquidLeak:
                        ESM_LiquidLeakageSensor.UpdateInstance();
                        break;
                }
            }
            catch (ThreadInterruptedException intrrupt) 
            {
                // Rethrown so MonitorSensorStatus can stop; without this catch, the general catch
                // below would swallow the interrupt and the loop would never end.
                throw intrrupt;
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// 画面でセットされたポーリング時間の間待機を行う
        /// </summary>
        private void WaitSamplingTime()
        {
            ushort wait_time;
            // Temperature has its own interval; every other type shares OtherSampling.
            if (monitoringSensorType == ESM_Sensor.SensorType.Temperature)
            {
                wait_time = ESM_SensorConfig.TemperatureSampling;
            }
            else
            {
                wait_time = ESM_SensorConfig.OtherSampling;
            }
            // The setting is in seconds, so a value of 5 sleeps 5000 ms. The largest ushort,
            // 65535, gives 65535000, which still fits in an int.
            Thread.Sleep(wait_time * 1000);
        }
    }
}
