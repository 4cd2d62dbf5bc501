/*
 * Keeps one object for each fan sensor listed in the registry, refreshes them from the RAS driver,
 * and exposes them as WMI instances. The static constructor builds the list with Initialize and
 * takes a first sample with UpdateInstance, and every WMI enumeration or bind samples again before
 * it answers. Each pass runs under a lock: it opens the driver device, refreshes each sensor's
 * lower threshold and reading, drops sensors the driver reports as not implemented, and, if any
 * status moved, waits, reads again and sends alerts for changes that persist. Readings and
 * thresholds are raw driver values multiplied by a per-sensor tuning value from the registry.
 */
using System;
using System.Collections.Generic;
using System.Management.Instrumentation;
using System.Threading;

namespace ESM.AS.Provider.WS
{
    /// <summary>
    /// Fanセンサーのデータを管理します
    /// </summary>
    [ManagementEntity]
    public class ESM_FanSensor : ESM_Sensor
    {
        /// <summary>
        /// Rasドライバへの接続を判定するためのIOControlCodeを格納する配列です
        /// </summary>
        public static readonly uint[] IO_CONTROL_LIST = {
                                                        (0x810C3E40), (0x810C3E44), (0x810C3E48), (0x810C3E4C),
                                                        (0x810C3E50), (0x810C3E54), (0x810C3E58), (0x810C3E5C),
                                                        (0x810C3E60), (0x810C3E64), (0x810C3E68), (0x810C3E6C)
                                                    };
        /// <summary>
        /// デバイスファイル名です。
        /// </summary>
        private static readonly string DEVICE_FILE_NAME = "\\\\.\\VOLTFAN";

        /// <summary>
        /// ESMアラートで送信する情報の数をここに定義します
        /// </summary>
        private static readonly int ALERT_VALUE_NUMBER = 3;

        /// <summary>
        /// ESM_FanSensorの実体を保管するリストです
        /// </summary>
        private static List<ESM_FanSensor> fanSensorData = new List<ESM_FanSensor>();
        
        /// <summary>
        /// ログ制御用のオブジェクトです
        /// </summary>
        private static TraceLogWS log = TraceLogWS.GetInstance();
        
        /// <summary>
        /// ファイル中から呼ばれる際にデータの整合性を保障するためのオブジェクトです
        /// </summary>
        private static readonly object syncObject = new Object();

        /// <summary>
        /// レジストリへアクセスするためのインスタンスです
        /// </summary>
        private static IRegistryUtil registryUtil = RegistryUtil.GetInstace();

        /// <summary>
        /// ドライバへアクセスするためのインスタンスです
        /// </summary>
        private static IWin32ApiAccessor rasDriver = Win32ApiAccessor.GetInstace();
        
        /// <summary>
        /// RAS-ROM情報から取得できるセンサーの数を保持します
        /// </summary>
        private static int numberOfSensor;

        /// <summary>
        /// RAS-ROMから情報を読みだす際に推奨するオフセットを保持します
        /// </summary>
        private static int offset;

        /// <summary>
        /// モニタリングごとに待つ時間を保持します
        /// </summary>
        private static int waitTime = DEFAULT_WAIT_TIME;

        /// <summary>
        /// インスタンス更新時のログ制御用のオブジェクトです
        /// </summary>
        private static LogLimit updateInstanceLogLimit
            = new LogLimit(SoftWareInfomation.LOG_LIMIT_UPDATE_INSTANCE);

        /// <summary>
        /// Fanセンサデータを取得できます
        /// </summary>
        public static List<ESM_FanSensor> FanSensorData
        {
            get
            {
                return fanSensorData;
            }
        }

        /// <summary>
        /// モニタリング対象センサのインスタンスの数を返します
        /// </summary>
        public static int NumberOfInstance
        {
            get
            {
                return fanSensorData.Count;
            }
        }

        /// <summary>
        /// 静的コンストラクタ
        /// </summary>
        static ESM_FanSensor()
        {
            log.OutputLog((uint)ESM_SensorConfig.LogLevel.INFO, "Fan sensor information initialization starts");
            // Runs once, on first use of the type. The list is built before the first sample
            // because UpdateInstance only walks sensors already in the list.
            Initialize();
            UpdateInstance();
            log.OutputLog((uint)ESM_SensorConfig.LogLevel.INFO, "Fan sensor information initialization ends");
        }

        /// <summary>
        /// ログ制御用のオブジェクトです
        /// </summary>
        private LogLimit updateThresholdLogLimit
            = new LogLimit(SoftWareInfomation.LOG_LIMIT_UPDATE_THRESHOLD);
        
        /// <summary>
        /// チューニング値
        /// </summary>
        private int tuning;

        #region Constructor
        /// <summary>
        /// FanSensorインスタンスを作成します
        /// </summary>
        /// <param name="name">センサの名称</param>
        /// <param name="sensorType">センサーの種類</param>
        /// <param name="detailSensorType">センサーの詳細な種類</param>
        /// <param name="isShutdown">シャットダウンするかどうか</param>
        /// <param name="ioControlCode">センサーを特定するためのコード</param>
        /// <param name="sensorNumber">センサー番号</param>
        /// <param name="sensorID">センサID</param>
        private ESM_FanSensor(
            string name,
            SensorType sensorType,
            DetailSensorType detailSensorType,
            bool isShutdown,
            uint ioControlCode,
            int sensorNumber,
            int sensorID)
            : base(name, sensorType, detailSensorType, isShutdown, ioControlCode, sensorNumber, sensorID)
        {
            log.OutputLog((uint)ESM_SensorConfig.LogLevel.TRACE, name + "(" + sensorType + ") is created");
            // registryUtil and rasDriver are static, so assigning them here sets the accessors
            // used by every fan sensor and by the static methods.
            registryUtil = RegistryUtil.GetInstace();
            rasDriver = Win32ApiAccessor.GetInstace();

            // Monitoring and tuning are read by sensor ID. A tuning value of 0 makes
            // ObtainCurrentReading return UNKNOWN and makes UpdateThreshold skip the driver.
            isMonitoringEnable = registryUtil.ObtainMonitoringSetting(sensorID);
            tuning = registryUtil.ObtainTuningValue(sensorID);
        }

        /// <summary>
        /// テストで利用するプロジェクト向けのコンストラクタです
        /// </summary>
        /// <param name="name">Fanセンサの名称 1からの連番 テスト用</param>
        /// <param name="sensorType">センサーの種類</param>
        /// <param name="detailSensorType">センサーの詳細な種類</param>
        /// <param name="isShutdown">シャットダウンするかどうか</param>
        /// <param name="ioControlCode">センサーを特定するためのコード</param>
        /// <param name="sensorNumber">センサー番号</param>
        /// <param name="registry">レジストリへアクセスするためのオブジェクト</param>
        /// <param name="win32Api">ドライバへアクセスするためのオブジェクト</param>
        /// <param name="sensorID">センサID</param>
        /// <param name="tuning">チューニング値</param>
        protected ESM_FanSensor(
            string name,
            SensorType sensorType,
            DetailSensorType detailSensorType,
            bool isShutdown,
            uint ioControlCode,
            int sensorNumber,
            IRegistryUtil registry,
            IWin32ApiAccessor win32Api,
            int sensorID,
            int tuning)
            : base(name, sensorType, detailSensorType, isShutdown, ioControlCode, sensorNumber, sensorID)
        {
            log.OutputLog((uint)ESM_SensorConfig.LogLevel.TRACE, "TemperatureSensor [" + name + "] is created");
            // These assignments replace the shared static accessors, so the supplied objects then
            // serve every fan sensor and all static methods. Monitoring is forced on, and tuning
            // comes from the argument rather than the registry.
            registryUtil = registry;
            rasDriver = win32Api;
            isMonitoringEnable = true;
            this.isShutdown = isShutdown;
            this.sensorID = sensorID;
            this.tuning = tuning;
        }

        /// <summary>
        /// デストラクタ
        /// </summary>
        ~ESM_FanSensor()
        {
            // Only the log level differs: DEBUG while monitoring is running, INFO otherwise.
            if (ESM_SensorConfig.IsMonitoring())
            {
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.DEBUG, "Destructor of " + Name + " is called");
            }
            else
            {
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.INFO, "Destructor of " + Name + " is called");
            }
        }
        #endregion


        #region ManagementProbeによるWMIデータ提供コード
        /// <summary>
        /// FanセンサのEnumerable情報を返します
        /// </summary>
        /// <returns>ESM_FanSensorのEnumerable情報</returns>
        [ManagementEnumerator]
        public static IEnumerable<ESM_FanSensor> Enumerate()
        {
            // Each WMI enumeration triggers a full sampling pass, including any alerts it raises,
            // before the list is returned.
            UpdateInstance();
            return fanSensorData;
        }

        /// <summary>
        /// 名称を検索キーにして、FanセンサのインスタンスをWMI通信に渡します
        /// </summary>
        /// <param name="name">センサの名称</param>
        /// <returns>該当するESM_FanSensor</returns>
        [ManagementBind]
        public static ESM_FanSensor GetAction(string name)
        {
            try
            {
                // Samples first, so a sensor removed as not implemented in this pass is no longer
                // found. A name with no match gives null.
                UpdateInstance();
                foreach (ESM_FanSensor fan in fanSensorData)
                {
                    if (name == fan.Name)
                    {
                        return fan;
                    }
                }
                return null;
            }
            catch (Exception e)
            {
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, e.Message + " Failure to get action of " + name);
                return null;
            }
        }
        #endregion

        /// <summary>
        /// ESM_FanSensorのインスタンスを生成します
        /// </summary>
        /// <param name="name">センサの名称</param>
        /// <param name="detailSensorType">センサーの詳細な種類</param>
        /// <param name="isShutdown">シャットダウンするかどうか</param>
        /// <param name="ioControlCode">センサーを特定するためのコード</param>
        /// <param name="sensorID">センサID</param>
        protected static void CreateInstance(string name,
                                            DetailSensorType detailSensorType,
                                            bool isShutdown,
                                            uint ioControlCode,
                                            int sensorID)
        {
            // The sensor number is the 1-based position of the code in IO_CONTROL_LIST, so the
            // third code gives 3. A code not in the list gives UNKNOWN.
            int sensorNumber = ObtainSensorNumber(ioControlCode, IO_CONTROL_LIST);
            ESM_FanSensor fanData = new ESM_FanSensor(name, SensorType.Fan, detailSensorType, isShutdown, ioControlCode, sensorNumber, sensorID);
            // Added through the property, which returns the same static list that UpdateInstance
            // walks.
            FanSensorData.Add(fanData);
        }

        /// <summary>
        /// レジストリから情報を取得してFanセンサのインスタンスを生成します
        /// </summary>
        protected static void Initialize()
        {
            // Clearing first makes a repeated call rebuild the list instead of appending
            // duplicates.
            fanSensorData.Clear();
            try
            {
                // If the count, offset or wait time cannot be read, the list stays empty and the
                // unread values keep what they held. The wait time starts at DEFAULT_WAIT_TIME.
                numberOfSensor = registryUtil.ObtainSensorNumber(ESM_Sensor.SensorType.Fan);
                offset = registryUtil.ObtainSensorOffset(ESM_Sensor.SensorType.Fan);
                waitTime = registryUtil.ObtainWaitTime();
            }
            catch (Exception e)
            {
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, e.Message + " Failure to create fan sensor instance.");
                return;
            }

            // Registry indexes run from offset to offset + numberOfSensor - 1; offset 4 with count
            // 3 visits 4, 5 and 6. Each index is also passed on as the sensor ID.
            for (int i = offset; i < (numberOfSensor + offset); i++)
            {

                string name = registryUtil.ObtainSensorName(i);
                uint ioControlCode = registryUtil.ObtainIoControlCode(i);
                // Entries whose code equals UNKNOWN_IO_CONTROL_CODE are skipped and get no
                // instance.
                if (ioControlCode != ESM_Sensor.UNKNOWN_IO_CONTROL_CODE)
                {
                    registryUtil.InitRegistry(i, SensorType.Fan);
                    bool isShutdown = registryUtil.ObtainShutdownSetting(i);
                    // Fan sensors always carry DetailSensorType.Undefined, so only alert rows with
                    // Undefined in the DetailType column can match them.
                    DetailSensorType detail = DetailSensorType.Undefined;
                    CreateInstance(name, detail, isShutdown, ioControlCode, i);
                }
            }
        }

        /// <summary>
        /// 監視ON/OFF設定値の取得を行う
        /// </summary>
        public static void ObtainMonitoringSetting()
        {
            foreach (ESM_FanSensor fan in fanSensorData)
            {
                // Reloads the monitoring flag for each sensor. A sensor turned off reads as
                // UNKNOWN, with status Unknown, on its next Update.
                fan.isMonitoringEnable = registryUtil.ObtainMonitoringSetting(fan.sensorID);
            }
        }

        /// <summary>
        /// 異常検出時シャットダウン機能On/Off設定値を取得する
        /// </summary>
        public static void ObtainShutdownSetting()
        {
            foreach (ESM_FanSensor fan in fanSensorData)
            {
                // A changed isShutdown switches which lower threshold UpdateThreshold fills and
                // ObtainCurrentStatus checks, from the next pass on.
                fan.isShutdown = registryUtil.ObtainShutdownSetting(fan.sensorID);
            }
        }

        /// <summary>
        /// Fanセンサデバイスドライバの存在確認をし、RASを管理するドライバからデータを取得して各センサの情報を更新する
        /// </summary>
        public static void UpdateInstance()
        {
            //ドライバからデータを取得した際に1度でもステータスが変化していればtrueにする
            bool isNeedSendAlert = false;
            // Starts as INVALID_HANDLE_VALUE so the finally block can tell whether there is a
            // handle to close.
            IntPtr handleFile = Win32ApiAccessor.INVALID_HANDLE_VALUE;
            log.OutputLog((uint)ESM_SensorConfig.LogLevel.TRACE, "Fan sensor update thread starts.");

            // The lock serialises passes started by WMI queries and by other callers. The wait and
            // the alert sending below also run inside it and hold other callers back while they
            // last.
            lock (syncObject)
            {
                try
                {
                    //デバイスドライバに接続し、接続できた場合はハンドルを表す値が格納される
                    handleFile = rasDriver.CreateHandleFile(DEVICE_FILE_NAME);
                    //接続できなかった場合はINVALID_HANDLE_VALUEを返す
                    //INVALID_HANDLE_VALUEが格納されている場合は処理を抜ける
                    if (Win32ApiAccessor.INVALID_HANDLE_VALUE == handleFile)
                    {
                        log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, "INVALID_HANDLE_VALUE is returned from Fan device.", ref updateInstanceLogLimit);
                        // Returning here still runs the finally block, which skips the close
                        // because no handle was obtained.
                        return;
                    }

                    //閾値情報の更新
                    for (int i = 0; i < FanSensorData.Count; i++)
                    {
                        // The threshold is read before the reading, so the status is judged
                        // against this pass's threshold. Update also moves the previous status
                        // into lastStatus, which IsStatusChanged compares against.
                        FanSensorData[i].UpdateThreshold(handleFile);
                        FanSensorData[i].Update(handleFile);

                        if (true == FanSensorData[i].IsStatusChanged())
                        {
                            isNeedSendAlert = true;
                        }
                    }
                    //メンバーのremove()
                    //IsImplementedがfalseのセンサーは監視対象から外す
                    for (int i = FanSensorData.Count - 1; 0 <= i; i--)
                    {
                        // The loop runs backwards so that removing an entry does not shift the
                        // entries still to be visited. Update sets IsImplemented to false when the
                        // driver reports a sensor as not implemented.
                        if (false == FanSensorData[i].IsImplemented)
                        {
                            log.OutputLog((uint)ESM_SensorConfig.LogLevel.DEBUG, "SensorID:" + FanSensorData[i].sensorID + " is removed from Monitoring target.");
                            FanSensorData.Remove(FanSensorData[i]);
                        }
                    }
                    //値を更新
                    if (isNeedSendAlert == true)
                    {
                        //OS環境の差異で値が取れない場合があるため、都度待つようにする
                        WaitTime();
                        // A sensor alerts only when its status from Update differs from the
                        // previous pass and VerifyStatusChange still reports a change after a
                        // fresh read.
                        for (int i = 0; i < FanSensorData.Count; i++)
                        {
                            //最新状態を確認してステータスが変化があるものはアラートを出す
                            if ((FanSensorData[i].IsStatusChanged() == true)
                                && (FanSensorData[i].VerifyStatusChange(handleFile) == true))
                            {
                                FanSensorData[i].SendAlert();
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any exception ends the pass with a rate-limited log entry, and sensors not
                    // yet processed keep their earlier values.
                    log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, e.Message, ref updateInstanceLogLimit);
                }
                finally
                {
                    if (handleFile != Win32ApiAccessor.INVALID_HANDLE_VALUE)
                    {
                        try
                        {
                            // A failure to close is only logged, so it neither escapes the method
                            // nor hides an earlier exception.
                            rasDriver.CloseHandleFile(handleFile);
                        }
                        catch (Exception e)
                        {
                            log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, e.Message + " Failure to close handle file of Fan sensor");
                        }
                    }
                    log.OutputLog((uint)ESM_SensorConfig.LogLevel.TRACE, "Fan sensor update is finished.");
                }
            }
        }

        /// <summary>
        /// FanSensorDataデータを空にします
        /// テストコード用
        /// </summary>
        protected static void ClearListData()
        {
            fanSensorData.Clear();
        }

        /// <summary>
        /// OS環境の差異で値が取れない場合があるため、都度待つようにする
        /// </summary>
        private static void WaitTime()
        {
            // Blocks the calling thread, and with it the lock, for waitTime milliseconds, 2000 by
            // default.
            Thread.Sleep(waitTime);
        }

        /// <summary>
        /// センサの状態を判定します
        /// <br /> シャットダウン設定に応じて [下限重度] または [下限中度] を判定します
        /// 復帰閾値による判定は行いません
        /// </summary>
        protected override SensorStatus ObtainCurrentStatus(SensorStatus previousStatus)
        {
            // An unreadable value, including one caused by a zero tuning value, gives Unknown
            // before any threshold is checked.
            if (currentReading == UNKNOWN)
            {
                return SensorStatus.Unknown;
            }
            int criticalThreshold = 0;
            
            //Fanセンサーのシャットダウン設定から生存検知の閾値を決定する

            if (isShutdown)
            {
                // With shutdown enabled the critical lower threshold is used, otherwise the
                // non-critical one. UpdateThreshold fills only the field that matches the same
                // setting.
                criticalThreshold = lowerThresholdCritical;
            }
            else
            {
                criticalThreshold = lowerThresholdNonCritical;
            }

            //閾値情報が未定義の場合は判定不能
            if (UNKNOWN == criticalThreshold)
            {
                // A threshold that was never read, or was reset by InitThresholdValue, makes the
                // status Unknown.
                return SensorStatus.Unknown;
            }
            //値が閾値以下の場合は生存検知(Fanは逆)
            if (criticalThreshold >= currentReading)
            {
                // A reading equal to the threshold counts as failing. With tuning 60 and a driver
                // limit of 10 the threshold is 600, so a reading of 600 gives LowerNonCritical
                // (LowerCritical with shutdown) and 660 gives Normal.
                if(isShutdown)
                {
                    return SensorStatus.LowerCritical;
                }
                else
                {
                    return SensorStatus.LowerNonCritical;
                }
            }
            return SensorStatus.Normal;
        }

        /// <summary>
        /// ドライバからセンサの現在の値を取得する処理を実装します
        /// </summary>
        /// <param name="handleFile">ドライバから取得したハンドル</param>
        /// <returns>Rasドライバから取得した現在値</returns>
        protected override int ObtainCurrentReading(IntPtr handleFile)
        {
            try
            {
                // Without a tuning value the driver is not queried and the reading is UNKNOWN.
                if (tuning == 0)
                {
                    log.OutputLog((uint)ESM_SensorConfig.LogLevel.WARN, "Tuning value is not found. [SensorID]:" + sensorID);
                    return UNKNOWN;
                }
                //現在値取得のためにドライバへ対してRASからデータを取得するように指示を出す
                RasValue rasValue = rasDriver.GetRasValues(handleFile, IoControlCode, sensorID);
                // The raw driver value is scaled by tuning: a raw 25 with tuning 60 gives 1500.
                return rasValue.Current_Value * tuning;
            }
            catch (SensorIsNotImplementedException e)
            {
                // Passed up to Update, which marks the sensor as not implemented so that
                // UpdateInstance removes it.
                throw e;
            }
            catch (IoControlException e)
            {
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, "IoControl is error. Cannot get CurrentReaing value [SensorID]:" + sensorID);
                // Logged here and rethrown; Update then sets the reading and status to UNKNOWN.
                throw e;
            }
            catch (Exception e)
            {
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, e.Message + " Cannot get CurrentReaing value [SensorID]:" + sensorID);
                throw e;
            }
        }

        /// <summary>
        /// ドライバから閾値情報取得を行う。(情報に該当するデータの境界値を使用する)
        ///	<br /> Lowerの値を取得し、対象のセンサーのシャットダウン設定から
        /// 「下限(重度)閾値」とするか「下限(中度)閾値」とするかを判定する
        /// </summary>
        protected override void UpdateThreshold(IntPtr handleFile)
        {
            try
            {
                // Without a tuning value the thresholds are left as they are. ObtainCurrentStatus
                // still reports Unknown because the reading is UNKNOWN.
                if (tuning == 0)
                {
                    return;
                }
                RasValue rasValue = rasDriver.GetRasValues(handleFile, IoControlCode, sensorID);

                //Fanセンサーのシャットダウン設定から生存検知の閾値を決定する
                if (isShutdown)
                {
                    // Only the threshold for the current shutdown setting is written, using the
                    // driver's low limit scaled by tuning, the same scale as the reading.
                    lowerThresholdCritical = rasValue.Limit_low * tuning;
                }
                else
                {
                    lowerThresholdNonCritical = rasValue.Limit_low * tuning;
                }

            }
            catch (SensorIsNotImplementedException)
            {
                // Every failure resets all eight thresholds to UNKNOWN, which makes
                // ObtainCurrentStatus report Unknown until a later read succeeds. The
                // not-implemented case is not logged.
                InitThresholdValue();
            }
            catch (IoControlException)
            {
                InitThresholdValue();
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, "IoControlException occurs. Failure to update threshold value [SensorID]:" + sensorID, ref updateThresholdLogLimit);
            }
            catch (Exception e)
            {
                InitThresholdValue();
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, e.Message + " Failure to update threshold value [SensorID]:" + sensorID, ref updateThresholdLogLimit);
            }
        }

        /// <summary>
        /// アラートセットの作成したものをAlertSenderに渡します
        /// </summary>
        /// <param name="alertInfo">標準アラートで使用する情報が格納されます</param>
        protected override object[] CreateAlertValues(string[] alertInfo, SoftWareInfomation.LocaleID localeID)
        {
            // The array holds exactly ALERT_VALUE_NUMBER entries in a fixed order: send time,
            // sensor number, then name. Send passes it unchanged to the Alert.
            object[] alertValue = new object[ALERT_VALUE_NUMBER];

            alertValue[0] = DateTime.Now;
            alertValue[1] = SensorNumber;
            alertValue[2] = Name;

            return alertValue;
        }
    }
}
