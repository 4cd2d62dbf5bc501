/*
 * Keeps a static list of voltage sensors built from registry settings and refreshes it by polling
 * the VOLTFAN driver device. The static constructor runs Initialize, which also loads the alert
 * wait time, and then one UpdateInstance pass; Enumerate and GetAction run another pass before
 * they answer WMI. Each pass runs under a lock: it converts driver values and limits to millivolts
 * with a per-sensor slope and intercept, and drops unimplemented sensors. It also re-reads
 * shutdown settings for sensors in alarm and verifies and alerts on changes after a wait. Status
 * has no hysteresis; only the two critical limits are compared.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Management.Instrumentation;

namespace ESM.AS.Provider.WS
{
    /// <summary>
    /// <para>[ESM_VoltageSensor クラス]</para>
    /// <para>電圧センサを表すクラスです。</para>
    /// </summary>
    [ManagementEntity]
    public class ESM_VoltageSensor : ESM_Sensor
    {
        /// <summary>
        /// アラートに使用するセンサの名称
        /// </summary>
        private struct AlertSensorName
        {
            /// <summary>
            /// Localized name placed in slot 4 of recover and warning alerts; JA when the locale is
            /// ja, EN for every other locale.
            /// </summary>
            public const string JA = "電圧";
            public const string EN = "Voltage";
        }

        /// <summary>
        /// アラートのイベントID
        /// </summary>
        private struct EventID
        {
            /// <summary>
            /// CreateAlertValues compares the alert table's event ID with RECOVER and WARNING to
            /// choose the seven-slot layout; any other ID gets the short layout.
            /// </summary>
            public const string RECOVER =  "400001FA";
            public const string WARNING = "C000090E";
            public const string UPPER_ERROR = "C00001F4";
            public const string LOWER_ERROR = "C00001F5";
        }

        /// <summary>
        /// 標準値
        /// </summary>
        [ManagementProbe]
        public int StandardValue
        {
            get 
            {
                // A nominal level of 0, which is also what the test constructor leaves, is
                // reported to WMI as INVALID_VALUE.
                if (this.nominalLevel == 0)
                {
                    return INVALID_VALUE;
                }

                return this.nominalLevel; 
            }
        }

        /// <summary>
        /// IOCTLコード
        /// </summary>
        public static readonly uint[] IO_CONTROL_LIST = new uint[]{0x810C3D80,
                                                           0x810C3D84,
                                                           0x810C3D88,
                                                           0x810C3D8C,
                                                           0x810C3D90,
                                                           0x810C3D94,
                                                           0x810C3D98,
                                                           0x810C3D9C,
                                                           0x810C3DA0,
                                                           0x810C3DC0,
                                                           0x810C3DC4,
                                                           0x810C3DC8,
                                                           0x810C3DCC,
                                                           0x810C3DD0,
                                                           0x810C3DD4,
                                                           0x810C3DD8,
                                                           0x810C3DDC,
                                                           0x810C3DE0,
                                                           0x810C3DE4,
                                                           0x810C3DE8,
                                                           0x810C3DEC,
                                                           0x810C3DF0,
                                                           0x810C3DF4,
                                                           0x810C3DF8,
                                                           0x810C3DFC};

        /// <summary>
        /// IOと通信を行うためのファイル名
        /// </summary>
        private static readonly string DEVICE_FILE_NAME = "\\\\.\\VOLTFAN";

        /// <summary>
        /// アラート発行時に使用する値の数
        /// </summary>
        private static readonly int ALERT_VALUE_NUMBER = 7;

        /// <summary>
        /// Shared by all instances and static methods; the static constructor sets it, and both
        /// constructors reassign it for the whole class.
        /// </summary>
        private static IRegistryUtil registryUtil;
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
        /// 排他処理用のオブジェクト
        /// </summary>
        private static readonly object syncObject = new object();

        /// <summary>
        ///<para>[VoltageSensorData]</para>
        ///<para>電圧センサの現在の状態を取得します。</para>
        /// </summary>
        /// <returns>電圧センサの状態</returns>
        public static List<ESM_VoltageSensor> VoltageSensorData
        {
	        // Returns the live list, not a copy. The field is declared further down, but all
	        // static initializers run before the static constructor body, so it exists by the time
	        // Initialize fills it.
	        get { return ESM_VoltageSensor.voltageSensorData; }
        }

        /// <summary>
        ///<para>[NumberOfInstance]</para>
        ///<para>監視対象の電圧センサ数を取得します。</para>
        /// </summary>
        /// <returns></returns>
        public static int NumberOfInstance
        {
            // Counts the sensors still monitored after removals; reading it does not trigger a
            // refresh.
            get { return ESM_VoltageSensor.voltageSensorData.Count; }
        }

        /// <summary>
        /// ESM_VoltageSensorのインスタンス生成時に使用
        /// </summary>
        private static List<ESM_VoltageSensor> voltageSensorData = new List<ESM_VoltageSensor>();

        /// <summary>
        /// トレースログを出力する
        /// </summary>
        private static TraceLogWS log = TraceLogWS.GetInstance();

        /// <summary>
        /// 各状態になるたびにスリープする時間
        /// </summary>
        private static int waitTime = DEFAULT_WAIT_TIME;
        /// <summary>
            /// UpdateThresholdメソッドのエラーログ制限用情報
            /// </summary>
        private LogLimit updateThresholdLogLimit = new LogLimit(SoftWareInfomation.LOG_LIMIT_UPDATE_THRESHOLD);
        /// <summary>
            /// UpdateInstanceメソッドのエラーログ制限用情報
            /// </summary>
        private static LogLimit updateInstanceLogLimit = new LogLimit(SoftWareInfomation.LOG_LIMIT_UPDATE_INSTANCE);

        /// <summary>
        /// Y切片
        /// </summary>
        private double addition;
        /// <summary>
        /// 傾き
        /// </summary>
        private double multiplication;
        /// <summary>
        /// 標準値
        /// </summary>
        private int nominalLevel;

        /// <summary>
        /// 電圧センサを表すための初期化処理を行います。
        /// </summary>
        static ESM_VoltageSensor()
        {
            // The accessors are set before Initialize, which reads the count, offset and wait time
            // through them.
            registryUtil = RegistryUtil.GetInstace();
            rasDriver    = Win32ApiAccessor.GetInstace();

            log.OutputLog((uint)ESM_SensorConfig.LogLevel.INFO, "Voltage sensor information initialization starts");

            Initialize();

            // One full pass right away fills readings, thresholds and statuses and removes sensors
            // the driver does not implement.
            UpdateInstance();

            log.OutputLog((uint)ESM_SensorConfig.LogLevel.INFO, "Voltage sensor information initialization ends");
        }

        /// <summary>
        /// 実行中の電圧センサインスタンスを作成します。
        /// </summary>
        /// <param name="name">センサの名前(センサID＋IOオブジェクト名)</param>
        /// <param name="sensorType">センサの種類</param>
        /// <param name="isShutdown">シャットダウンする/しない設定</param>
        /// <param name="ioControlCode">IOCTLコード</param>
        /// <param name="sensorNumber">センサ番号</param>
        private ESM_VoltageSensor(string name, SensorType sensorType, DetailSensorType detailSensorType, bool isShutdown, uint ioControlCode, int sensorNumber, int sensorID)
            : base(name, sensorType, detailSensorType, isShutdown, ioControlCode, sensorNumber, sensorID)
        {
            // sensorID is the registry index used for registry and driver lookups, while
            // sensorNumber is derived from IO_CONTROL_LIST and appears in alerts.
            log.OutputLog((uint)ESM_SensorConfig.LogLevel.TRACE, name + "(" + sensorType + ") is created");
            // Reassigning the static accessors here means any accessors injected by the test
            // constructor are replaced for the whole class once a production sensor is built.
            registryUtil = RegistryUtil.GetInstace();
            rasDriver    = Win32ApiAccessor.GetInstace();

            // レジストリから監視設定を取得
            this.isMonitoringEnable = registryUtil.ObtainMonitoringSetting(sensorID);
            // レジストリからY切片の値を取得
            this.addition = registryUtil.ObtainAdditionValue(sensorID);
            // レジストリから傾きの値を取得
            this.multiplication = registryUtil.ObtainMultiplicationValue(sensorID);
            // レジストリから基本値を取得
            this.nominalLevel = registryUtil.ObtainNominalLevel(sensorID);
        }

        /// <summary>
        /// テスト用コンストラクタ
        /// </summary>
        protected ESM_VoltageSensor( string name                      ,
                                     SensorType sensorType            , 
                                     DetailSensorType detailSensorType,
                                     bool isShutdown                  ,
                                     uint ioControlCode               ,
                                     int sensorNumber                 ,
                                     IRegistryUtil registry           ,
                                     IWin32ApiAccessor win32Api       ,
                                     int sensorID                     ,
                                     double multiplication )
            : base( name            ,
                    sensorType      ,
                    detailSensorType,
                    isShutdown      ,
                    ioControlCode   ,
                    sensorNumber    ,
                    sensorID )
        {
            // Test sensors skip all registry reads: monitoring is on, addition is 0 and
            // nominalLevel stays 0, so StandardValue reports INVALID_VALUE. Passing a
            // multiplication of 0 makes readings UNKNOWN and leaves thresholds untouched.
            log.OutputLog((uint)ESM_SensorConfig.LogLevel.TRACE, "VoltageSensor: " + name + " is created");
            registryUtil = registry;
            rasDriver = win32Api;

            this.isMonitoringEnable = true;
            this.sensorID = sensorID;

            // 加算の値をセット
            this.addition = 0;         

            // 乗算の値をセット
            this.multiplication = multiplication;
        }

        /// <summary>
        /// Voltageインスタンスが消された際に呼ばれるメソッド
        /// </summary>
        ~ESM_VoltageSensor() 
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
        /// <returns>全ての電圧センサの状態</returns>
        [ManagementEnumerator]
        public static IEnumerable<ESM_VoltageSensor> Enumerate()
        {
            // Refreshes before returning, so WMI sees readings from this pass; the result is the
            // list UpdateInstance maintains, not a snapshot.
            UpdateInstance();

            return VoltageSensorData;
        }

        /// <summary>
        ///<para>[GetActionメソッド]</para>
        ///<para>引数で指定された電圧センサの状態を取得します</para>
        /// </summary>
        /// <param name="name">要求されたセンサの名前</param>
        /// <returns>指定されたセンサの状態</returns>
        [ManagementBind]
        public static ESM_VoltageSensor GetAction(string name)
        {
            // Refreshes, then returns the first sensor whose Name equals the argument by ordinal,
            // case-sensitive comparison; returns null when nothing matches, or after logging when
            // the refresh or search throws.
            try
            {
                UpdateInstance();

                foreach (ESM_VoltageSensor sensor in voltageSensorData)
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
        ///<para>電圧センサのインスタンスを生成する</para>
        /// </summary>
        /// <param name="name">センサの名前</param>
        /// <param name="isShutdown">シャットダウンの設定</param>
        /// <param name="ioControlCode">監視を行うためのコントロールコード</param>
        /// <param name="sensorID">読み込んだINFの順で連続したID</param>
        protected static void CreateInstance(string name, DetailSensorType detailSensorType, bool isShutdown, uint ioControlCode, int sensorID)
        {
            // サポートしているセンサのIndexを取得
            int sensorIndex = ObtainSensorNumber(ioControlCode, IO_CONTROL_LIST);
            // The sensor number comes from the code and IO_CONTROL_LIST, while the registry index
            // is kept as sensorID. Sensors are appended in registry index order.
            ESM_VoltageSensor sensor = new ESM_VoltageSensor(name         ,
                                                             SensorType.Voltage,
                                                             detailSensorType,
                                                             isShutdown   ,
                                                             ioControlCode,
                                                             sensorIndex  ,
                                                             sensorID);
            // インスタンス一覧に追加
            VoltageSensorData.Add(sensor);
        }

        /// <summary>
        ///<para>[Initializeメソッド]</para>
        ///<para>電圧センサのインスタンスを初期化します</para>
        ///<para>INFファイルからセンサ数を読み込みます</para>
        ///<para>読み込んだセンサ数分のESM_VoltageSensorを生成します</para>
        /// </summary>
        protected static void Initialize()
        {
            //インスタンスがすでに生成されていた場合は削除
            voltageSensorData.Clear();

            // If the count, offset or wait time cannot be read, the error is logged and the list
            // stays empty. Values read before the failing one are already stored, so a failure on
            // the wait time leaves the count and offset set.
            try
            {
                numberOfSensor = registryUtil.ObtainSensorNumber(SensorType.Voltage);
                offset         = registryUtil.ObtainSensorOffset(SensorType.Voltage);

                // The wait used before re-verifying status changes is read once here and reused by
                // every later pass.
                waitTime       = registryUtil.ObtainWaitTime();
            }
            catch(Exception exception)
            {
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, exception.Message + " Failure to create Voltage sensor instance");
                return;
            }

            // Registry indices run from offset up to offset + count - 1. With offset 10 and count
            // 2 the loop visits 10 and 11, and each index becomes that sensor's sensorID.
            for (int i = offset; i < numberOfSensor + offset; i++)
            {
                string name = registryUtil.ObtainSensorName(i);             // センサの名前を取得
                uint ioControlCode = registryUtil.ObtainIoControlCode(i);   // IOCTLコードを取得

                // Entries whose IOCTL code is UNKNOWN_IO_CONTROL_CODE are skipped, so sensorIDs in
                // the list can have gaps.
                if (ioControlCode != UNKNOWN_IO_CONTROL_CODE)
                {
                    registryUtil.InitRegistry(i, SensorType.Voltage);
                    // Each voltage sensor reads its own shutdown setting here, and UpdateInstance
                    // refreshes it later for sensors that change status or stay abnormal.
                    bool isShutdown = registryUtil.ObtainShutdownSetting(i);   // シャットダウン設定（true:する/false:しない）

                    // Voltage sensors are always Undefined, so their alerts and status checks
                    // never branch on detail type.
                    DetailSensorType detailSensorType = DetailSensorType.Undefined;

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
            // Re-reads the monitoring flag of each listed sensor by its registry index.
            foreach(ESM_VoltageSensor voltageSensor in VoltageSensorData)
            {
                voltageSensor.isMonitoringEnable = registryUtil.ObtainMonitoringSetting(voltageSensor.sensorID);
            }
        }

        /// <summary>
        /// [ObtainShutdownSetting]
        /// <para>シャットダウン設定値を取得する</para>
        /// </summary>
        public static void ObtainShutdownSetting()
        {
            foreach(ESM_VoltageSensor voltageSensor in VoltageSensorData)
            {
                // Sets isShutdown without recording lastShutdownSetting; the next
                // UpdateShutdownSetting saves this value as the previous one.
                voltageSensor.isShutdown = registryUtil.ObtainShutdownSetting(voltageSensor.sensorID);
            }
        }

        /// <summary>
        ///<para>[UpdateInstance]</para>
        ///<para>電圧センサの現在状態を更新します。</para>
        /// </summary>
        public static void UpdateInstance()
        {
            // Set in the first loop when any sensor's status changed; it decides whether the pass
            // waits and sends alerts.
            bool isNeedSendAlert = false;
            // Starts as the invalid value so the finally block closes only a handle that was
            // actually opened.
            IntPtr handleFile = Win32ApiAccessor.INVALID_HANDLE_VALUE;

            log.OutputLog((uint)ESM_SensorConfig.LogLevel.TRACE, "Voltage sensor update starts");

            // 排他処理
            lock (ESM_VoltageSensor.syncObject)
            {
                // Any exception in the pass lands in the single catch, so the remaining sensors
                // are not read or alerted in that pass.
                try
                {
                    // The device is opened and closed on every pass. If opening fails, the early
                    // return still runs the finally block, which skips the close.
                    handleFile = rasDriver.CreateHandleFile(DEVICE_FILE_NAME);
                    // デバイスがオープンできない場合はエラーログを出力して処理終了
                    if (Win32ApiAccessor.INVALID_HANDLE_VALUE == handleFile)
                    {
                        log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, "INVALID_HANDLE_VALUE is returned from Voltage device.", ref updateInstanceLogLimit); 
                        return;
                    }

                    // 保持しているすべての電圧センサの状態を更新する
                    for (int i = 0; i < VoltageSensorData.Count; i++)
                    {
                        // IOCTLを利用して各状態を取得する
                        VoltageSensorData[i].UpdateThreshold(handleFile);
                        // UpdateThreshold makes its own GetRasValues call for the limits before
                        // Update takes the new reading, so the status is computed against fresh
                        // limits.
                        VoltageSensorData[i].Update(handleFile);

                        // 状態に変化が生じた場合はトラップ通知を行うためのフラグを立てる
                        if (VoltageSensorData[i].IsStatusChanged())
                        {
                            // 以前の状態との比較ために更新
                            VoltageSensorData[i].UpdateShutdownSetting();
                            // The shutdown setting is refreshed, keeping the old value, before the
                            // alert for this change is verified and sent later in the pass.
                            isNeedSendAlert = true;
                        }
                        else
                        {
                            // A sensor that stays in an abnormal status, meaning anything but
                            // Normal or Unknown, has its shutdown setting re-read on every pass.
                            // If the setting differs from the saved one,
                            // CheckShutdownSettingChange sends an alert at once, without the wait
                            // and re-verification used for status changes.
                            if (VoltageSensorData[i].currentStatus != SensorStatus.Normal &&
                                VoltageSensorData[i].currentStatus != SensorStatus.Unknown)
                            {
                                // 以前の状態との比較ために更新
                                VoltageSensorData[i].UpdateShutdownSetting();
                                VoltageSensorData[i].CheckShutdownSettingChange();
                            }
                        }
                    }

                    // 存在していないセンサを監視対象から外す
                    for (int i = VoltageSensorData.Count-1; i >= 0 ; i--)
                    {
                        // Walking backwards keeps removals from shifting indices not yet visited;
                        // a removed sensor stays out until Initialize runs again.
                        if( false == VoltageSensorData[i].IsImplemented )
                        {
                            log.OutputLog((uint)ESM_SensorConfig.LogLevel.DEBUG, "SensorID:" + VoltageSensorData[i].sensorID + " is removed from Monitoring target.");
                            VoltageSensorData.Remove( VoltageSensorData[i] );
                        }
                    }

                    // 状態に変化が生じた場合はトラップ通知
                    if (isNeedSendAlert)
                    {
                        // ドライバが更新するまでウェイト
                        WaitTime();

                        // Changed sensors are re-checked after the wait, and each gets an alert
                        // only if VerifyStatusChange confirms the change; sensors removed above
                        // are no longer checked.
                        for (int i = 0; i < VoltageSensorData.Count; i++)
                        {
                            if (VoltageSensorData[i].IsStatusChanged())
                            {
                                // 状態変化を再確認する
                                if (VoltageSensorData[i].VerifyStatusChange(handleFile))
                                {
                                    // トラップ通知
                                    VoltageSensorData[i].SendAlert();
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Rate-limited through updateInstanceLogLimit, which is shared with the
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
                            log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, e.Message + " Failure to close handle file of Voltage sensor"); 
                        }
                    }

                    log.OutputLog((uint)ESM_SensorConfig.LogLevel.TRACE, "Voltage sensor update is finished."); 
                }
            }
        }

        /// <summary>
        /// Empties the list; nothing is polled again until Initialize rebuilds it.
        /// </summary>
        protected static void ClearListData()
        {
            VoltageSensorData.Clear();
        }

        /// <summary>
        /// UpdateInstance calls this for sensors whose status is unchanged and abnormal, right
        /// after UpdateShutdownSetting. When the registry value differs from the saved one,
        /// lastStatus is set to Normal and an alert is sent, so a shutdown setting change is
        /// reported while the status itself stays the same.
        /// </summary>
        protected void CheckShutdownSettingChange()
        {
            if( lastShutdownSetting != isShutdown )
            {           
                lastStatus = SensorStatus.Normal;
                SendAlert();
            }
        }

        /// <summary>
        /// Keeps the previous isShutdown in lastShutdownSetting, then reloads it from the registry
        /// so CheckShutdownSettingChange can compare the two.
        /// </summary>
        private void UpdateShutdownSetting()
        {
            lastShutdownSetting = isShutdown;
            isShutdown = registryUtil.ObtainShutdownSetting(sensorID);
        }

        /// <summary>
        ///<para>[WaitTimeメソッド]</para>
        ///<para>設定されている時間の間、スリープする。</para>
        /// </summary>
        private static void WaitTime()
        {
            // Sleeps for the registry-configured wait inside the UpdateInstance lock, so any other
            // pass waits as well.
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
            // The previous status is ignored and only the two critical limits matter. An UNKNOWN
            // reading or either limit UNKNOWN gives Unknown.
            if (currentReading == UNKNOWN)
            {
                return SensorStatus.Unknown;
            }
            else if ((this.upperThresholdCritical == UNKNOWN) || 
                     (this.lowerThresholdCritical == UNKNOWN))
            {
                return SensorStatus.Unknown;
            }
            else if (currentReading >= upperThresholdCritical)
            {
                // The upper limit is tested first, so it wins if the limits overlap.
                return SensorStatus.UpperCritical;
            }
            else if (currentReading <= lowerThresholdCritical)
            {
                // A lower limit of exactly 0 counts as no lower limit. With upper 3600 and lower
                // 3000: 3600 gives UpperCritical, 3000 LowerCritical and 3300 Normal; with lower
                // 0, any reading at or below 0 stays Normal.
                if( lowerThresholdCritical == 0 )
                {
                    return SensorStatus.Normal;
                }
                else
                {
                    return SensorStatus.LowerCritical;
                }
            }
            else
            {
                return SensorStatus.Normal;
            }
        }

        /// <summary>
        ///<para>[ObtainCurrentReadingメソッド]</para>
        ///<para>ドライバから指定されたセンサの電圧を取得する</para>
        ///<para>(傾きと切片を元に変換したものを返す)</para>
        /// </summary>
        /// <returns>取得した現在の電圧 mV</returns>
        protected override int ObtainCurrentReading(IntPtr handleFile)
        {
            // A slope of 0 is logged as not found and yields UNKNOWN, which ObtainCurrentStatus
            // maps to Unknown.
            if(this.multiplication == 0)
            {
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.WARN, " Multipliaction is not found. [SensorID]:" + sensorID);
                return UNKNOWN;
            }

            try
            {
                RasValue rasValues = rasDriver.GetRasValues(handleFile, this.IoControlCode, sensorID);

                // The raw driver value is converted linearly and truncated toward zero. A raw
                // value of 201 with slope 16.5 and intercept 10 gives 3316.5 + 10 = 3326.5,
                // returned as 3326 mV.
                return (int)(rasValues.Current_Value * multiplication + addition);
            }
            catch (SensorIsNotImplementedException sensorNotFound)
            {
                // SensorIsNotImplementedException passes through without a log entry, while driver
                // and other errors are logged, with no rate limit, before being rethrown.
                throw sensorNotFound;
            }
            catch (IoControlException ioException)
            {
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, "IoControl is error. Cannot get CurrentReaing value [SensorID]:" + sensorID);
                throw ioException;
            }
            catch (Exception e)
            {
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, e.Message +" Cannot get CurrentReaing value [SensorID]:" + sensorID);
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

            // The event ID picks the layout. Recover and warning alerts fill all seven slots:
            // timestamp, sensor number, name, an empty slot, localized name, reading and threshold
            // in mV. Every other event ID gets timestamp, name, reading and threshold, with slots
            // 4 to 6 null and no sensor number.
            string eventID = alertInfo[(int)AlertSending.TableItem.EventID];
            object[] alertValues = new object[ALERT_VALUE_NUMBER];
            
            if ( eventID == EventID.RECOVER || eventID == EventID.WARNING )
            {
                alertValues[0] = System.DateTime.Now;
                alertValues[1] = SensorNumber;
                alertValues[2] = Name;
                alertValues[3] = null;
                if (localeID == SoftWareInfomation.LocaleID.ja)
                {
                    alertValues[4] = AlertSensorName.JA;
                }
                else
                {
                    alertValues[4] = AlertSensorName.EN;
                }
                alertValues[5] = CurrentReading + " mV";
                // GetAlertThreshold is given the ReturnedThreshold entry of the alert table, and
                // its result is shown in mV.
                alertValues[6] = GetAlertThreshold(alertInfo[(int)AlertSending.TableItem.ReturnedThreshold]) + " mV";
            }
            else
            {
                alertValues[0] = System.DateTime.Now;
                alertValues[1] = Name;
                alertValues[2] = CurrentReading + " mV";
                alertValues[3] = GetAlertThreshold(alertInfo[(int)AlertSending.TableItem.ReturnedThreshold]) + " mV";
                alertValues[4] = null;
                alertValues[5] = null;
                alertValues[6] = null;
            }

            return alertValues;
        }

        /// <summary>
        ///<para>[UpdateThreshold]</para>
        ///<para>電圧センサのThreshold値を読み込んで保持しているThreshold値を更新する</para>
        /// </summary>
        /// <param name="handleFile">デバイスオブジェクトと通信するためのハンドル</param>
        protected override void UpdateThreshold(IntPtr handleFile)
        {
            // With a slope of 0 the limits are not read and the stored fields are kept; the
            // reading is UNKNOWN in that case, so the status stays Unknown anyway.
            if(this.multiplication == 0)
            {
                return;
            }

            try
            {
                RasValue rasValues = rasDriver.GetRasValues(handleFile, IoControlCode, sensorID);

                // The driver's high and low limits go through the same slope-and-intercept
                // conversion as the reading, so both sides are compared in mV; only the two
                // critical fields are set.
                this.upperThresholdCritical = (int)(rasValues.Limit_high * multiplication + addition);
                this.lowerThresholdCritical = (int)(rasValues.Limit_low * multiplication + addition);
            }
            catch (SensorIsNotImplementedException)
            {
                // A sensor the driver does not implement has its thresholds reset through
                // InitThresholdValue, with no log entry.
                InitThresholdValue();
            }
            catch (IoControlException)
            {
                InitThresholdValue();
                // Other failures also reset the thresholds and log through
                // updateThresholdLogLimit, which each sensor holds separately because it is an
                // instance field.
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, "IoControlException occurs. Failure to update threshold value [SensorID]:" + sensorID, ref updateThresholdLogLimit);
            }
            catch (Exception e)
            {
                InitThresholdValue();
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, e.Message + " Failure to update threshold value [SensorID]:" + sensorID, ref updateThresholdLogLimit);
            }
        }
    }
}
