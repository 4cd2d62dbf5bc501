/*
 * Keeps a static list of temperature sensors built from registry settings and refreshes it by
 * polling the ESMTHERM driver device. The static constructor builds the list through Initialize
 * and then runs one UpdateInstance pass. Enumerate and GetAction, the WMI entry points, each run
 * another pass before they answer. A pass runs under a lock: it opens the device, reloads registry
 * thresholds, reads every sensor and drops sensors that are not implemented, and if any status
 * changed it waits, re-verifies and sends alerts. Status uses hysteresis: the previous status
 * decides which threshold ends each state, and lower states apply only to Undefined sensors.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Management.Instrumentation;

namespace ESM.AS.Provider.WS
{
    /// <summary>
    /// <para>[ESM_TemperatureSensor クラス]</para>
    /// <para>温度センサを表すクラスです。</para>
    /// </summary>
    [ManagementEntity]
    public class ESM_TemperatureSensor:ESM_Sensor
    {

        /// <summary>
        /// アラートに使用するセンサの名称
        /// </summary>
        private struct AlertSensorName
        {
            /// <summary>
            /// Localized sensor name placed in alert slot 4 for sensors whose detail type is not
            /// Undefined; CreateAlertValues picks Ja when the locale is ja and En for every other
            /// locale.
            /// </summary>
            public const string Ja = "温度";
            public const string En = "Temperature";
        }

        /// <summary>
        /// IOCTLコード
        /// </summary>
        public static readonly uint[] IO_CONTROL_LIST = new uint[]{0x81063C40,
                                                           0x81063C44,
                                                           0x81063C48,
                                                           0x81063C4C,
                                                           0x81063C50,
                                                           0x81063C54,
                                                           0x81063C58,
                                                           0x81063C5C,
                                                           0x81063C60,
                                                           0x81063C64,
                                                           0x81063C68,
                                                           0x81063C6C,
                                                           0x81063C70,
                                                           0x81063C74,
                                                           0x81063C78,
                                                           0x81063C7C};

        /// <summary>
        /// IOと通信を行うためのファイル名
        /// </summary>
        private static readonly string DEVICE_FILE_NAME = "\\\\.\\ESMTHERM";

        /// <summary>
        /// アラート発行時に使用する値の数
        /// </summary>
        private static readonly int ALERT_VALUE_NUMBER = 5;

        /// <summary>
        /// ESM_TemperatureSensorのインスタンス生成時に使用
        /// </summary>
        private static List<ESM_TemperatureSensor> temperatureSensorData = new List<ESM_TemperatureSensor>();

        /// <summary>
        /// トレースログを出力する
        /// </summary>
        private static TraceLogWS log = TraceLogWS.GetInstance();

        /// <summary>
        /// 排他処理用のオブジェクト
        /// </summary>
        private static readonly object syncObject = new object();

        /// <summary>
        /// Shared by every instance and every static method. The static constructor sets it to the
        /// singleton, and the test constructor overwrites it for the whole class, not only for the
        /// sensor it builds.
        /// </summary>
        private static IRegistryUtil registryUtil;
        /// <summary>
        /// Opens and closes the device handle in UpdateInstance and serves current readings by
        /// IOCTL code and sensor ID.
        /// </summary>
        private static IWin32ApiAccessor rasDriver;

        /// <summary>
        /// INFファイルから読み込んだセンサの数
        /// </summary>
        private static int numberOfSensor;
        /// <summary>
        /// 読み取り実行時にセンサIDに足すオフセット
        /// </summary>
        private static int offset;

        /// <summary>
        /// 各状態になるたびにスリープする時間
        /// </summary>
        private static int waitTime = DEFAULT_WAIT_TIME;
        /// <summary>
            /// UpdateInstanceメソッドのエラーログ制限用情報
            /// </summary>
        private static LogLimit updateInstanceLogLimit = new LogLimit(SoftWareInfomation.LOG_LIMIT_UPDATE_INSTANCE);

        /// <summary>
        ///<para>[TemperatureSensorData]</para>
        ///<para>温度センサの現在の状態を取得します。</para>
        /// </summary>
        /// <returns>温度センサの状態</returns>
        public static List<ESM_TemperatureSensor> TemperatureSensorData
        {
	        // Returns the live static list itself, not a copy, so callers see later refreshes and
	        // removals; CreateInstance appends to it through this property.
	        get { return ESM_TemperatureSensor.temperatureSensorData; }
        }


        /// <summary>
        ///<para>[NumberOfInstance]</para>
        ///<para>監視対象の温度センサ数を取得します。</para>
        /// </summary>
        /// <returns></returns>
        public static int NumberOfInstance
        {
            // Counts the sensors currently listed, a number that shrinks when a pass removes
            // unimplemented sensors; reading it does not trigger a refresh.
            get { return ESM_TemperatureSensor.temperatureSensorData.Count; }
        }

        /// <summary>
        ///<para>[IsPECI]</para>
        ///<para>温度センサがPECIかどうかのフラグを取得します。</para>
        /// </summary>
        /// <returns>trueの時PECI</returns>
        [ManagementProbe]
        public bool IsPECI
        {
            // Exposed to WMI; true only for the PECI detail type, which also limits
            // IsThresholdUnknown to the four upper values.
            get { return ((this.detailSensorType == DetailSensorType.PECI ) ? true : false); }
        }

        /// <summary>
        /// 温度センサを表すための初期化処理を行います。
        /// </summary>
        static ESM_TemperatureSensor()
        {
            // All static field initializers, including the list and the log, have already run
            // before this body. The accessors must be set first because Initialize and
            // UpdateInstance read everything through them.
            registryUtil = RegistryUtil.GetInstace();
            rasDriver    = Win32ApiAccessor.GetInstace();

            log.OutputLog((uint)ESM_SensorConfig.LogLevel.INFO, "Temperature sensor information initialization starts");

            Initialize();

            // One full pass right away fills thresholds, readings and statuses and removes any
            // sensor the driver reports as not implemented.
            UpdateInstance();

            log.OutputLog((uint)ESM_SensorConfig.LogLevel.INFO, "Temperature sensor information initialization ends");
        }

        /// <summary>
        /// 実行中のESM_TemperatureSensorインスタンスを作成します。
        /// </summary>
        /// <param name="name">センサの名前(センサID＋IOオブジェクト名)</param>
        /// <param name="sensorType">センサの種類</param>
        /// <param name="isShutdown">シャットダウンする/しない設定</param>
        /// <param name="ioControlCode">IOCTLコード</param>
        /// <param name="sensorNumber">センサ番号</param>
        private ESM_TemperatureSensor(string name, SensorType sensorType, DetailSensorType detailSensorType, bool isShutdown, uint ioControlCode, int sensorNumber, int sensorID)
            : base(name, sensorType, detailSensorType, isShutdown, ioControlCode, sensorNumber, sensorID)
        {
            // Called only from CreateInstance. sensorID is the registry index used for registry
            // and driver lookups, while sensorNumber comes from IO_CONTROL_LIST and appears in
            // alerts.
            log.OutputLog((uint)ESM_SensorConfig.LogLevel.TRACE, name + "(" + sensorType + ") is created");

            // The ID is the registry index i the sensor came from; later registry lookups and
            // driver reads by sensorID use it.
            this.sensorID = sensorID;
            // レジストリから取得した監視設定を適用
            isMonitoringEnable = registryUtil.ObtainMonitoringSetting(this.sensorID);
        }

        /// <summary>
        /// テスト用コンストラクタ
        /// </summary>
        protected ESM_TemperatureSensor( string name                 ,
                                         SensorType sensorType       ,
                                         DetailSensorType detailSensorType ,
                                         bool isShutdown             , 
                                         uint ioControlCode          ,
                                         int sensorNumber            ,
                                         IRegistryUtil registry      ,
                                         IWin32ApiAccessor win32Api  ,
                                         int sensorID )
            : base( name                                        ,
                    sensorType                                  ,
                    detailSensorType                            ,
                    isShutdown                                  ,
                    ioControlCode                               ,
                    sensorNumber                                ,
                    sensorID )
        {
            // Builds a sensor without any registry reads. Monitoring is forced on, and the
            // injected accessors replace the static ones used by all later static calls such as
            // UpdateInstance.
            log.OutputLog((uint)ESM_SensorConfig.LogLevel.TRACE, "TemperatureSensor: " + name + " is created");
            registryUtil = registry;
            rasDriver = win32Api;

            this.sensorID = sensorID;

            isMonitoringEnable = true;
        }

        /// <summary>
        /// Temperatureインスタンスが消された際に呼ばれるメソッド
        /// </summary>
        ~ESM_TemperatureSensor()
        {
            // 監視モードの場合はログ出力しない
            if (ESM_SensorConfig.IsMonitoring())
            {
                // The finalizer logs at DEBUG level while monitoring and at INFO level otherwise.
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.DEBUG, "Destructor of "+ Name + " is called");
            }
            else
            {
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.INFO, "Destructor of " + Name + " is called");
            }
        }

        /// <summary>
        ///<para>[Enumerateメソッド]</para>
        ///<para>WMIからのリクエストを監視している場合に呼ばれるメソッド</para>
        /// </summary>
        /// <returns>全ての温度センサの状態</returns>
        [ManagementEnumerator]
        public static IEnumerable<ESM_TemperatureSensor> Enumerate()
        {
            // Refreshes before returning, so WMI sees readings from this pass; the result is the
            // same list that UpdateInstance maintains, not a snapshot.
            UpdateInstance();

            return TemperatureSensorData;
        }

        /// <summary>
        ///<para>[GetActionメソッド]</para>
        ///<para>引数で指定された温度センサの状態を取得します</para>
        /// </summary>
        /// <param name="name">要求されたセンサの名前</param>
        /// <returns>指定されたセンサの状態</returns>
        [ManagementBind]
        public static ESM_TemperatureSensor GetAction(string name)
        {
            // Refreshes, then returns the first sensor whose Name equals the argument by ordinal,
            // case-sensitive string comparison; returns null when nothing matches, or after
            // logging when the refresh or search throws.
            try
            {
                UpdateInstance();

                foreach (ESM_TemperatureSensor sensor in temperatureSensorData)
                {
                    if (name == sensor.Name)
                    {
                        return sensor;
                    }
                }
            }
            catch (Exception e)
            {
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, e.Message + " Failure to get action of " + name);
            }

            return null;
        }

        /// <summary>
        ///<para>[CreateInstance]</para>
        ///<para>温度センサのインスタンスを生成する</para>
        /// </summary>
        /// <param name="name">センサの名前</param>
        /// <param name="isShutdown">シャットダウンの設定</param>
        /// <param name="ioControlCode">監視を行うためのコントロールコード</param>
        /// <param name="sensorID">読み込んだINFの順で連続したID</param>
        protected static void CreateInstance(string name, DetailSensorType detailSensorType, bool isShutdown, uint ioControlCode, int sensorID)
        {
            // サポートしているセンサのIndexを取得
            int sensorIndex = ObtainSensorNumber(ioControlCode, IO_CONTROL_LIST);
            // ObtainSensorNumber derives the sensor number from the code and IO_CONTROL_LIST,
            // while the registry index stays separate as sensorID. Sensors are appended, so list
            // order follows registry index order.
            ESM_TemperatureSensor sensor = new ESM_TemperatureSensor(name              ,
                                                                     SensorType.Temperature  ,
                                                                     detailSensorType        ,
                                                                     isShutdown        ,
                                                                     ioControlCode     ,
                                                                     sensorIndex       ,
                                                                     sensorID);
            // インスタンス一覧に追加
            TemperatureSensorData.Add(sensor);
        }

        /// <summary>
        ///<para>[Initializeメソッド]</para>
        ///<para>温度センサのインスタンスを初期化します</para>
        ///<para>INFファイルからセンサ数を読み込みます</para>
        ///<para>読み込んだセンサ数分のESM_TemperatureSensorを生成します</para>
        /// </summary>
        protected static void Initialize()
        {
            //インスタンスがすでに生成されていた場合は削除
            temperatureSensorData.Clear();

            // If reading the count or the offset throws, the error is logged and Initialize
            // returns with the list already cleared, so every later pass has no sensors to poll.
            try
            {
                numberOfSensor = registryUtil.ObtainSensorNumber(SensorType.Temperature);
                offset         = registryUtil.ObtainSensorOffset(SensorType.Temperature);
            }
            catch(Exception exception)
            {
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, exception.Message + " Failure to create temperature sensor instance");
                return;
            }

            // Registry indices run from offset up to offset + count - 1. With offset 4 and count 3
            // the loop visits 4, 5 and 6, and each index becomes that sensor's sensorID.
            for (int i = offset; i < numberOfSensor + offset; i++)
            {
                string name        = registryUtil.ObtainSensorName(i);             // センサの名前を取得
                uint ioControlCode = registryUtil.ObtainIoControlCode(i);          // IOCTLコードを取得
                // Entries whose IOCTL code is UNKNOWN_IO_CONTROL_CODE are skipped, so the list can
                // hold fewer sensors than the registry count and sensorIDs can have gaps.
                if (ioControlCode != UNKNOWN_IO_CONTROL_CODE)
                {
                    // InitRegistry is called for the index before its detail type is read and
                    // before the constructor reads its monitoring setting.
                    registryUtil.InitRegistry(i, SensorType.Temperature);
                    // Temperature sensors always shut down; no shutdown value is read from the
                    // registry here or in ObtainShutdownSetting, unlike the voltage sensors.
                    bool isShutdown    = true;           // シャットダウン設定（true:する/false:しない）
                    DetailSensorType detailSensorType = registryUtil.ObtainTemperatureSensorType(i);
                    
                    CreateInstance(name, detailSensorType, isShutdown, ioControlCode, i);
                }
            }
        }

        /// <summary>
        /// [ObtainMonitoringSetting]
        /// <para>監視設定値を取得する</para>
        /// </summary>
        public static void ObtainMonitoringSetting()
        {
            // Re-reads the monitoring flag of each listed sensor by its registry index; sensors
            // already removed from the list are not revisited.
            foreach(ESM_TemperatureSensor temperatureSensor in TemperatureSensorData)
            {
                temperatureSensor.isMonitoringEnable = registryUtil.ObtainMonitoringSetting(temperatureSensor.sensorID);
            }
        }

        /// <summary>
        /// [ObtainShutdownSetting]
        /// <para>シャットダウン設定値を取得する</para>
        /// </summary>
        public static void ObtainShutdownSetting()
        {
            foreach(ESM_TemperatureSensor temperatureSensor in TemperatureSensorData)
            {
                // 温度センサは常にシャットダウンする設定
                temperatureSensor.isShutdown = true;
            }
        }

        /// <summary>
        ///<para>[UpdateInstance]</para>
        ///<para>温度センサの現在状態を更新します。</para>
        /// </summary>
        public static void UpdateInstance()
        {
            // Set in the first loop when any sensor's status changed; it decides whether this pass
            // waits and sends alerts.
            bool isNeedSendAlert = false;
            // Starts as the invalid value so the finally block can tell whether a handle was
            // opened and must be closed.
            IntPtr handleFile = Win32ApiAccessor.INVALID_HANDLE_VALUE;

            log.OutputLog((uint)ESM_SensorConfig.LogLevel.TRACE, "Temperature sensor update starts.");

            // 排他処理
            lock (ESM_TemperatureSensor.syncObject)
            {
                // Any exception in the pass lands in the single catch, so the remaining sensors
                // are neither read nor alerted in that pass.
                try
                {
                    // The device is opened and closed on every pass. If opening fails, the early
                    // return still runs the finally block, which skips the close and writes the
                    // end trace.
                    handleFile = rasDriver.CreateHandleFile(DEVICE_FILE_NAME);
                    // デバイスがオープンできない場合はエラーログを出力して処理終了
                    if (Win32ApiAccessor.INVALID_HANDLE_VALUE == handleFile)
                    {
                        log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, "INVALID_HANDLE_VALUE is returned from Temperature device.", ref updateInstanceLogLimit); 
                        return;
                    }

                    // 保持しているすべての温度センサの状態を更新する
                    for (int i = 0; i < TemperatureSensorData.Count; i++)
                    {
                        // IOCTLを利用して各状態を取得する
                        TemperatureSensorData[i].UpdateThreshold(handleFile);
                        // Thresholds are reloaded first, so the status that Update computes
                        // compares the new reading against the current registry values.
                        TemperatureSensorData[i].Update(handleFile);

                        // 状態に変化が生じた場合はトラップ通知を行うためのフラグを立てる
                        if (TemperatureSensorData[i].IsStatusChanged())
                        {
                            isNeedSendAlert = true;
                        }
                    }

                    // 存在していないセンサを監視対象から外す
                    for (int i = TemperatureSensorData.Count-1; i >= 0 ; i--)
                    {
                        // Walking backwards keeps each removal from shifting indices not yet
                        // visited: removing index 2 of 4 leaves 0 and 1 in place. A removed sensor
                        // stays out until Initialize runs again.
                        if( false == TemperatureSensorData[i].IsImplemented )
                        {
                            log.OutputLog((uint)ESM_SensorConfig.LogLevel.DEBUG, "SensorID:" + TemperatureSensorData[i].sensorID + " is removed from Monitoring target.");
                            TemperatureSensorData.Remove( TemperatureSensorData[i] );
                        }
                    }

                    // 状態に変化が生じた場合はトラップ通知

                    if (isNeedSendAlert)
                    {
                        // ドライバが更新するまでウェイト
                        WaitTime();

                        // Changed sensors are re-checked after the wait, and each gets an alert
                        // only if VerifyStatusChange confirms the change. A sensor that set the
                        // flag but was removed above is no longer here, so the wait can pass with
                        // nothing to send.
                        for (int i = 0; i < TemperatureSensorData.Count; i++)
                        {
                            if (TemperatureSensorData[i].IsStatusChanged())
                            {
                                // 状態変化を再確認する
                                if (TemperatureSensorData[i].VerifyStatusChange(handleFile))
                                {
                                    // トラップ通知
                                    TemperatureSensorData[i].SendAlert();
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Rate-limited through updateInstanceLogLimit, the same limit used for the
                    // invalid-handle message.
                    log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, e.Message, ref updateInstanceLogLimit); 
                }
                finally
                {
                    if (handleFile != Win32ApiAccessor.INVALID_HANDLE_VALUE)
                    {
                        // ハンドルの解放
                        try
                        {
                            // A close failure is logged and swallowed so it cannot escape the
                            // finally block to the WMI caller.
                            rasDriver.CloseHandleFile(handleFile);
                        }
                        catch (Exception e)
                        {
                            log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, e.Message + " Failure to close handle file of Temperature sensor"); 
                        }
                    }

                    log.OutputLog((uint)ESM_SensorConfig.LogLevel.TRACE, "Temperature sensor update is finished."); 
                }
            }
        }

        /// <summary>
        /// リストを消去
        /// </summary>
        protected static void ClearListData()
        {
            // Empties the list without touching count, offset or the accessors; passes then poll
            // nothing until Initialize rebuilds it.
            TemperatureSensorData.Clear();
        }

        /// <summary>
        /// Thresholdの初期化がされているかを検査
        /// </summary>
        /// <param name="detailSensorType">センサータイプ</param>
        /// <returns>Threshold値の初期化がされていない場合trueを返す</returns>
        private bool IsThresholdUnknown( DetailSensorType detailSensorType)
        {
            // PECI sensors need only the four upper thresholds, since the lower states are entered
            // only by Undefined sensors. Every other detail type needs all eight, and a single
            // UNKNOWN value makes the status Unknown.
            if( detailSensorType == DetailSensorType.PECI )
            {
                if( ( this.upperThresholdCritical           == UNKNOWN ) ||
                    ( this.upperThresholdCriticalRecover    == UNKNOWN ) ||
                    ( this.upperThresholdNonCritical        == UNKNOWN ) ||
                    ( this.upperThresholdNonCriticalRecover == UNKNOWN ) )
                {
                    return true;
                }
            }
            else
            {

                if( ( this.upperThresholdCritical           == UNKNOWN ) ||
                    ( this.upperThresholdCriticalRecover    == UNKNOWN ) ||
                    ( this.upperThresholdNonCritical        == UNKNOWN ) ||
                    ( this.upperThresholdNonCriticalRecover == UNKNOWN ) ||
                    ( this.lowerThresholdCritical           == UNKNOWN ) ||
                    ( this.lowerThresholdCriticalRecover    == UNKNOWN ) ||
                    ( this.lowerThresholdNonCritical        == UNKNOWN ) ||
                    ( this.lowerThresholdNonCriticalRecover == UNKNOWN ) )
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        ///<para>[CheckStatusInUpperCriticalCase]</para>
        ///<para>現在の状態が上限クリティカルの際の温度センサの状態を取得する</para>
        /// </summary>
        /// <param name="currentReading"></param>
        /// <returns></returns>
        private SensorStatus CheckStatusInUpperCriticalCase(int currentReading)
        {
            // From UpperCritical the sensor stays there until the reading falls to the critical
            // recover value, and returns to Normal only at the non-critical recover value. With
            // critical recover 85 and non-critical recover 75: 88 stays UpperCritical, 85 gives
            // UpperNonCritical and 75 gives Normal. Lower limits are checked first, for Undefined
            // sensors only.
            if (currentReading <= lowerThresholdCritical && detailSensorType == DetailSensorType.Undefined )
            {
                return SensorStatus.LowerCritical;
            }
            else if (currentReading <= lowerThresholdNonCritical && detailSensorType == DetailSensorType.Undefined)
            {
                return SensorStatus.LowerNonCritical;
            }
            else if (currentReading <= upperThresholdNonCriticalRecover)
            {
                return SensorStatus.Normal;
            }
            else if (currentReading <= upperThresholdCriticalRecover)
            {
                return SensorStatus.UpperNonCritical;
            }
            else
            {
                return SensorStatus.UpperCritical;
            }
        }

        /// <summary>
        ///<para>[CheckStatusInUpperNonCriticalCase]</para>
        ///<para>現在の状態が上限ノンクリティカルの際の温度センサの状態を取得する</para>
        /// </summary>
        /// <param name="currentReading"></param>
        /// <returns></returns>
        private SensorStatus CheckStatusInUpperNonCriticalCase(int currentReading)
        {
            // From UpperNonCritical, Normal needs a reading at or below the non-critical recover
            // value, while UpperCritical starts at the critical value itself. With non-critical
            // 80, its recover 75 and critical 90: 78 stays UpperNonCritical, although from Normal
            // it would be Normal, and 90 gives UpperCritical.
            if (currentReading <= lowerThresholdCritical && detailSensorType == DetailSensorType.Undefined)
            {
                return SensorStatus.LowerCritical;
            }
            else if (currentReading <= lowerThresholdNonCritical && detailSensorType == DetailSensorType.Undefined)
            {
                return SensorStatus.LowerNonCritical;
            }
            else if (currentReading <= upperThresholdNonCriticalRecover)
            {
                return SensorStatus.Normal;
            }
            else if (currentReading < upperThresholdCritical)
            {
                return SensorStatus.UpperNonCritical;
            }
            else
            {
                return SensorStatus.UpperCritical;
            }
        }

        /// <summary>
        ///<para>[CheckStatusInNormalCase]</para>
        ///<para>現在の状態が正常の際の温度センサの状態を取得する</para>
        /// </summary>
        /// <param name="currentReading"></param>
        /// <returns></returns>
        private SensorStatus CheckStatusInNormalCase(int currentReading)
        {
            // From Normal or Unknown the plain thresholds apply with no recover margin: upper
            // states start at the threshold, lower states at or below theirs. With non-critical 80
            // and critical 90: 79 is Normal, 80 is UpperNonCritical and 90 is UpperCritical.
            if (currentReading <= lowerThresholdCritical && detailSensorType == DetailSensorType.Undefined)
            {
                return SensorStatus.LowerCritical;
            }
            else if (currentReading <= lowerThresholdNonCritical && detailSensorType == DetailSensorType.Undefined)
            {
                return SensorStatus.LowerNonCritical;
            }
            else if (currentReading < upperThresholdNonCritical)
            {
                return SensorStatus.Normal;
            }
            else if (currentReading < upperThresholdCritical)
            {
                return SensorStatus.UpperNonCritical;
            }
            else
            {
                return SensorStatus.UpperCritical;
            }
        }

        /// <summary>
        ///<para>[CheckStatusInLowerNonCriticalCase]</para>
        ///<para>現在の状態が下限ノンクリティカルの際の温度センサの状態を取得する</para>
        /// </summary>
        /// <param name="currentReading"></param>
        /// <returns></returns>
        private SensorStatus CheckStatusInLowerNonCriticalCase(int currentReading)
        {
            // From LowerNonCritical an Undefined sensor stays there until the reading reaches the
            // non-critical recover value. With lower non-critical recover 13, 12 stays
            // LowerNonCritical and 13 gives Normal; other detail types skip both lower checks.
            if (currentReading <= lowerThresholdCritical && detailSensorType == DetailSensorType.Undefined )
            {
                return SensorStatus.LowerCritical;
            }
            else if (currentReading < lowerThresholdNonCriticalRecover && detailSensorType == DetailSensorType.Undefined)
            {
                return SensorStatus.LowerNonCritical;
            }
            else if (currentReading < upperThresholdNonCritical)
            {
                return SensorStatus.Normal;
            }
            else if (currentReading < upperThresholdCritical)
            {
                return SensorStatus.UpperNonCritical;
            }
            else
            {
                return SensorStatus.UpperCritical;
            }
        }

        /// <summary>
        ///<para>[CheckStatusInLowerCriticalCase]</para>
        ///<para>現在の状態が下限クリティカルの際の温度センサの状態を取得する</para>
        /// </summary>
        /// <param name="currentReading"></param>
        /// <returns></returns>
        private SensorStatus CheckStatusInLowerCriticalCase(int currentReading)
        {
            // From LowerCritical each step up needs a recover value. With critical recover 8 and
            // non-critical recover 13: 7 stays LowerCritical, 8 gives LowerNonCritical and 13
            // gives Normal. The upper checks still apply, so a reading at the upper critical limit
            // goes straight to UpperCritical.
            if (currentReading < lowerThresholdCriticalRecover && detailSensorType == DetailSensorType.Undefined)
            {
                return SensorStatus.LowerCritical;
            }
            else if (currentReading < lowerThresholdNonCriticalRecover && detailSensorType == DetailSensorType.Undefined)
            {
                return SensorStatus.LowerNonCritical;
            }
            else if (currentReading < upperThresholdNonCritical)
            {
                return SensorStatus.Normal;
            }
            else if (currentReading < upperThresholdCritical)
            {
                return SensorStatus.UpperNonCritical;
            }
            else
            {
                return SensorStatus.UpperCritical;
            }
        }

        /// <summary>
        ///<para>[WaitTimeメソッド]</para>
        ///<para>設定されている時間の間、スリープする。</para>
        /// </summary>
        private static void WaitTime()
        {
            // Called inside the UpdateInstance lock, so any other pass, including one started by a
            // WMI call, waits out the sleep as well.
            Thread.Sleep(waitTime);
        }

        /// <summary>
        ///<para>[ObtainCurrentStatusメソッド]</para>
        ///<para>現在の読み取り値から対象のセンサの状態を取得する</para>
        /// </summary>
        /// <param name="previousStatus">前回の状態</param>
        /// <returns>現在取得できている状態</returns>
        protected override SensorStatus ObtainCurrentStatus(SensorStatus previousStatus)
        {
            
            // An unreadable value or any missing required threshold gives Unknown before
            // hysteresis is applied.
            if (currentReading == UNKNOWN)
            {
                return SensorStatus.Unknown;
            }
            else if (IsThresholdUnknown( detailSensorType ))
            {
                // Logged at INFO on every check that finds a missing threshold, with no rate
                // limit.
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.INFO, "Status check is not executed due to threshold value of " + Name + " not found");
                return SensorStatus.Unknown;
            }

            // The previous status chooses the comparison set. Unknown shares Normal's set, and any
            // status without a case gives Unknown.
            switch (previousStatus)
            {
                case SensorStatus.UpperCritical:
                    return CheckStatusInUpperCriticalCase(currentReading);
                   
                case SensorStatus.UpperNonCritical:
                    return CheckStatusInUpperNonCriticalCase(currentReading);
                   
                case SensorStatus.Normal:
                case SensorStatus.Unknown:
                    return CheckStatusInNormalCase(currentReading);
                    
                case SensorStatus.LowerNonCritical:
                    return CheckStatusInLowerNonCriticalCase(currentReading);
                    
                case SensorStatus.LowerCritical:
                    return CheckStatusInLowerCriticalCase(currentReading);
                default:
                    return SensorStatus.Unknown;

            }
        }

        /// <summary>
        ///<para>[ObtainCurrentReadingメソッド]</para>
        ///<para>ドライバから指定されたセンサの温度を取得する</para>
        /// </summary>
        /// <returns>取得した現在の温度 摂氏</returns>
        protected override int ObtainCurrentReading(IntPtr handleFile)
        {
            // Both catch blocks rethrow, so every failure, including
            // SensorIsNotImplementedException, reaches the caller, and this method logs nothing.
            try
            {
                // The driver is queried by sensorID, the registry index set in the constructor.
                return rasDriver.GetCurrentReading(handleFile, ioControlCode, sensorID);
            }
            catch (SensorIsNotImplementedException sensorNotFound)
            {
                throw sensorNotFound;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// アラートで使用する値の配列を生成する。
        /// </summary>
        /// <param name="alertInfo">アラートで必要な情報</param>
        /// <param name="localeID">出力言語</param>
        /// <returns>アラートで使用する値の配列</returns>
        protected override object[] CreateAlertValues(string[] alertInfo, SoftWareInfomation.LocaleID localeID)
        {

            // Five slots. Undefined sensors get reading, sensor number, name and threshold in
            // slots 0 to 3, with the temperatures as text ending in C, and slot 4 is null. Other
            // types get a timestamp, number, name, an empty slot 3 and the localized sensor name,
            // with no reading.
            object[] alertValues = new object[ALERT_VALUE_NUMBER];
            
            if (detailSensorType == DetailSensorType.Undefined )
            {
                alertValues[0] = CurrentReading + " C.";
                alertValues[1] = SensorNumber;
                alertValues[2] = Name;
                // GetAlertThreshold is given the ReturnedThreshold entry of the alert table, and
                // its result is shown with the unit.
                alertValues[3] = GetAlertThreshold(alertInfo[(int)AlertSending.TableItem.ReturnedThreshold]) + " C.";

            }
            else
            {
                alertValues[0] = System.DateTime.Now;
                alertValues[1] = SensorNumber;
                alertValues[2] = Name;
                alertValues[3] = null;
                if (localeID == SoftWareInfomation.LocaleID.ja)
                {
                    alertValues[4] = AlertSensorName.Ja;
                }
                else
                {
                    alertValues[4] = AlertSensorName.En;
                }
            }

            return alertValues;
        }

        /// <summary>
        ///<para>[UpdateThreshold]</para>
        ///<para>温度センサのThreshold値を読み込んで保持しているThreshold値を更新する</para>
        /// </summary>
        /// <param name="handleFile">デバイスオブジェクトと通信するためのハンドル</param>
        protected override void UpdateThreshold(IntPtr handleFile)
        {
            // Thresholds come from the registry on every pass, keyed by sensorID and detail type,
            // and the handle is not used. All eight fields are overwritten, so a registry change
            // takes effect on the next pass.
            TemperatureThreshold temperatureThreshold = registryUtil.ObtainTemperatureThreshold(sensorID, this.detailSensorType);

            this.upperThresholdCritical          = temperatureThreshold.UpperCritical;
            this.upperThresholdCriticalRecover   = temperatureThreshold.UpperCriticalRecover;
            this.upperThresholdNonCritical       = temperatureThreshold.UpperNonCritical;
            this.upperThresholdNonCriticalRecover = temperatureThreshold.UpperNonCriticalRecover;
            this.lowerThresholdCritical          = temperatureThreshold.LowerCritical;
            this.lowerThresholdCriticalRecover   = temperatureThreshold.LowerCriticalRecover;
            this.lowerThresholdNonCritical       = temperatureThreshold.LowerNonCritical;
            this.lowerThresholdNonCriticalRecover = temperatureThreshold.LowerNonCriticalRecover;
        }
    }
}
