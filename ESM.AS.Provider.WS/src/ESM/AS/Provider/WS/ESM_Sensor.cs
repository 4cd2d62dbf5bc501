/*
 * Defines the state and sampling cycle shared by monitored sensors, along with the status, type
 * and shutdown enums that AlertSending matches by name. A subclass supplies the driver read, the
 * threshold read and the status rule. Update moves the current status into lastStatus and samples
 * again, VerifyStatusChange repeats the read to confirm a change, and SendAlert walks from the old
 * status to the new one a step at a time, creating one AlertSending per step. Readings and
 * thresholds hold UNKNOWN until read, and the WMI probe properties report that as INVALID_VALUE
 * for every sensor type except Temperature.
 */
using System;
using System.Management.Instrumentation;


namespace ESM.AS.Provider.WS
{
    /// <summary>
    /// 監視/制御対象のセンサに対する操作を提供します
    /// </summary>
    [ManagementEntity]
    public abstract class ESM_Sensor
    {
        #region 共通変数定義
        /// <summary>
        /// 一切の情報が得られなかったことを示します
        /// </summary>
        public static readonly UInt32 UNKNOWN_IO_CONTROL_CODE = 0;

        /// <summary>
        /// 一切の情報が得られなかったことを示します
        /// </summary>
        public static readonly Int32 UNKNOWN = Int32.MinValue;

        /// <summary>
        /// エラーが発生したことを示します
        /// </summary>
        public static readonly Int32 INVALID_VALUE = -1;

        /// <summary>
        /// サンプリング時間(sec)を示します
        /// </summary>
        public static readonly UInt16 DEFAULT_SAMPLING_TIME = 60;

        /// <summary>
        /// モニタリング処理を行う際の待ち時間(ms)を示します
        /// </summary>
        public static readonly int DEFAULT_WAIT_TIME = 2000;

        /// <summary>
        /// ドライバ返却値待ちの上限値(ms)を示です
        /// </summary>
        public static readonly int UPPER_WAIT_TIME = 5 * 1000;

        /// <summary>
        /// ログ制御用のオブジェクトです
        /// </summary>
        private static TraceLogWS log = TraceLogWS.GetInstance();

        /// <summary>
        /// レジストリへアクセスするためのインスタンスです
        /// </summary>
        private static IRegistryUtil registryUtil = RegistryUtil.GetInstace();

        #region SensorStatus(センサーの状態定義)
        /// <summary>
        /// The values order the statuses from LowerCritical (-2) through Normal (0) to
        /// UpperCritical (2). SendAlert relies on this order to step one level at a time, and
        /// Status uses the absolute value to pick its text. Unknown sits at Int32.MinValue, outside
        /// that range.
        /// </summary>
        public enum SensorStatus
        {
            /// <summary>
            /// 下限重度
            /// </summary>
            LowerCritical = -(2),

            /// <summary>
            /// 下限中度
            /// </summary>
            LowerNonCritical = -(1),

            /// <summary>
            /// 正常      
            /// </summary>
            Normal = 0,

            /// <summary>
            /// 上限中度
            /// </summary>
            UpperNonCritical = 1,

            /// <summary>
            /// 上限重度
            /// </summary>
            UpperCritical = 2,

            /// <summary>
            /// 不明 
            /// </summary> 
            Unknown = Int32.MinValue
        }
        #endregion
        #region SensorType(センサーの種類定義)
        /// <summary>
        /// Member names are matched as text against the SensorType column of the alert table.
        /// </summary>
        public enum SensorType
        {
            /// <summary>
            /// 温度
            /// </summary>
            Temperature = 0,

            /// <summary>
            /// 電圧
            /// </summary>
            Voltage = 1,

            /// <summary>
            /// FAN回転数
            /// </summary>
            Fan = 2,

            /// <summary>
            /// ドア開閉
            /// </summary>
            Door = 3,

            /// <summary>
            /// FANディバイダ
            /// </summary>
            FanDivisor = 4,

            /// <summary>
            /// 水漏れ
            /// </summary>
            LiquidLeak = 5,

            /// <summary>
            /// その他
            /// </summary>
            Other = 20,

            /// <summary>
            /// 不明
            /// </summary>
            Unknown = Int32.MinValue
        }
        #endregion
        #region DetailSensorType(センサー種別の定義)
        /// <summary>
        /// Undefined also serves as the wildcard text in the alert table's DetailType column.
        /// </summary>
        public enum DetailSensorType
        {
            /// <summary>
            /// PECI以外
            /// </summary>
            NonPECI = 0,

            /// <summary>
            /// PECI
            /// </summary>
            PECI = 1,

            /// <summary>
            /// 未定義
            /// </summary>
            Undefined = 10,

            /// <summary>
            /// 不明
            /// </summary>
            Unknown = Int32.MinValue
        }
        #endregion
        #region ErrorResponse(エラー時の対処方法の定義)
        /// <summary>
        /// Shutdown and NonShutdown are derived from a sensor's shutdown flag. Undefined is the
        /// wildcard text in the alert table's OperationOfError column.
        /// </summary>
        public enum ErrorResponse
        {
            /// <summary> シャットダウン </summary>
            Shutdown = 0,
            /// <summary> シャットダウンしない </summary>
            NonShutdown = 1,
            /// <summary> 不明     </summary>
            Undefined = Int32.MinValue
        }
        #endregion
        #endregion

        #region EnumためのVisual対応
        /// <summary>
        /// センサーインスタンスの名前
        /// </summary>
        protected readonly string name;

        /// <summary>
        /// センサ種別の情報
        /// </summary>
        protected readonly SensorType sensorType;

        /// <summary>
        /// センサ詳細種別の情報
        /// </summary>
        protected readonly DetailSensorType detailSensorType;

        /// <summary>
        /// 名前が格納されたメンバ変数を返します
        /// </summary>
        [ManagementKey]
        public string Name
        {
            get { return name; }
        }
        #endregion

        #region ManagementProbe(データー送信を行うためのMicrosoft提供メソッド)
        /// <summary>
        /// センサーの現在値を返します。
        /// </summary>
        [ManagementProbe]
        public int CurrentReading
        {
            get
            {
                // A reading of UNKNOWN is reported as INVALID_VALUE (-1) for every type but
                // Temperature, which returns Int32.MinValue unchanged.
                if ((sensorType != SensorType.Temperature) && currentReading == UNKNOWN)
                {
                    return INVALID_VALUE;
                }
                // LiquidLeak sensors always report INVALID_VALUE, whatever was read.
                if (sensorType == SensorType.LiquidLeak)
                {
                    return INVALID_VALUE;
                }
                return currentReading;
            }
        }

        /// <summary>
        /// センサの状態を返します
        /// </summary>
        [ManagementProbe]
        public string Status
        {
            get
            {
                string strstatus;
                try
                {
                    // Taking the absolute value makes both directions share text, so -2 and 2 both
                    // give "Critical". For Unknown, Math.Abs of Int32.MinValue throws
                    // OverflowException, and the catch returns "Unknown".
                    int status = Math.Abs((Int32)currentStatus);

                    switch (status)
                    {
                        case 2: return "Critical";
                        case 1: return "Non-Critical";
                        case 0: return "OK";
                        default: return "Unknown";
                    }
                }
                catch
                {
                    strstatus = "Unknown";
                }

                return strstatus;
            }
        }

        /// <summary>
        /// 監視実施状態を返します
        /// </summary>
        [ManagementProbe]
        public bool Monitoring
        {
            get
            {
                return isMonitoringEnable;
            }
        }
        /// <summary>
        /// 下限重度の閾値を返します
        /// </summary>
        [ManagementProbe]
        public int LowerThresholdCritical
        {
            get
            {
                return ReturnThreshold(lowerThresholdCritical);
            }
        }
        /// <summary>
        /// 下限重度の復帰閾値を返します
        /// </summary>
        [ManagementProbe]
        public int LowerThresholdCriticalRecover
        {
            get
            {
                return ReturnThreshold(lowerThresholdCriticalRecover);
            }
        }
        /// <summary>
        /// 下限中度の閾値を返します
        /// </summary>
        [ManagementProbe]
        public int LowerThresholdNonCritical
        {
            get
            {
                return ReturnThreshold(lowerThresholdNonCritical);
            }
        }
        /// <summary>
        /// 下限中度の復帰閾値を返します
        /// </summary>
        [ManagementProbe]
        public int LowerThresholdNonCriticalRecover
        {
            get
            {
                return ReturnThreshold(lowerThresholdNonCriticalRecover);
            }
        }
        /// <summary>
        /// 上限重度の閾値を返します
        /// </summary>
        [ManagementProbe]
        public int UpperThresholdCritical
        {
            get
            {
                return ReturnThreshold(upperThresholdCritical);
            }
        }
        /// <summary>
        /// 上限重度の復帰閾値を返します
        /// </summary>
        [ManagementProbe]
        public int UpperThresholdCriticalRecover
        {
            get
            {
                return ReturnThreshold(upperThresholdCriticalRecover);
            }
        }
        /// <summary>
        /// 上限中度の閾値を返します
        /// </summary>
        [ManagementProbe]
        public int UpperThresholdNonCritical
        {
            get
            {
                return ReturnThreshold(upperThresholdNonCritical);
            }
        }
        /// <summary>
        /// 上限中度の復帰閾値を返します
        /// </summary>
        [ManagementProbe]
        public int UpperThresholdNonCriticalRecover
        {
            get
            {
                return ReturnThreshold(upperThresholdNonCriticalRecover);
            }
        }
        /// <summary>
        /// センサーIDを返します
        /// </summary>
        [ManagementProbe]
        public int SensorID
        {
            get
            {
                return sensorID;
            }
        }

        [ManagementProbe]
        public bool Shutdown
        {
            get
            {
                return this.isShutdown;
            }
        }
        #endregion

        #region Get
        /// <summary>
        /// センサーを特定するためのコードを返します
        /// </summary>
        public uint IoControlCode
        {
            get { return ioControlCode; }
        }

        /// <summary>
        /// センサー番号を返します
        /// </summary>
        public int SensorNumber
        {
            get { return this.sensorNumber; }
        }

        /// <summary>
        /// センサー種別の情報を返します
        /// </summary>
        public SensorType Type
        {
            get { return this.sensorType; }
        }

        /// <summary>
        /// センサー詳細種別の情報を返します
        /// </summary>
        public DetailSensorType DetailType
        {
            get { return this.detailSensorType; }
        }

        /// <summary>
        /// 直近の状態を返します
        /// </summary>
        public SensorStatus CurrentStatus
        {
            get { return currentStatus; }
        }

        /// <summary>
        /// １つ前の状態を返します
        /// </summary>
        public SensorStatus LastStatus
        {
            get { return lastStatus; }
        }

        /// <summary>
        /// 異常検出時のシャットダウン実施設定が有効か返します
        /// </summary>
        public bool IsShutdown
        {
            get { return this.isShutdown; }
            // AlertSending reads this flag when it is constructed, so a change here affects the
            // ErrorResponse used for later alerts.
            set { this.isShutdown = value; }
        }

        /// <summary>
        /// センサーが実装されているかを返します
        /// </summary>
        public bool IsImplemented
        {
            get { return this.isImplemented; }
            // Update sets this to false when the subclass reports the sensor as not implemented,
            // and the fan subclass then drops the sensor from its list.
            set { this.isImplemented = value; }
        }
        #endregion

        #region メンバ変数定義
        /// <summary>
        /// センサーを特定するためのコードを表します
        /// </summary>
        protected readonly uint ioControlCode = UNKNOWN_IO_CONTROL_CODE;

        /// <summary>
        /// センサー番号が格納される
        /// </summary>
        protected readonly int sensorNumber = UNKNOWN;

        #region Status
        /// <summary>
        /// 監視実施状態を表します
        /// </summary>
        protected bool isMonitoringEnable = true;
        /// <summary>
        /// 異常検出時のシャットダウン実施設定が有効か表します
        /// </summary>
        protected bool isShutdown = true;
        /// <summary>
        /// 最終サンプリング時点でのシャットダウン設定値を表します
        /// </summary>
        protected bool lastShutdownSetting = true;
        /// <summary>
        /// 使用可能状態を示したものが格納されてる
        /// </summary>
        protected bool isImplemented = true;
        /// <summary>
        /// 直近のステータスを表します
        /// </summary>
        protected SensorStatus currentStatus = SensorStatus.Unknown;
        /// <summary>
        /// １つ前のステータスを表します
        /// </summary>
        protected SensorStatus lastStatus = SensorStatus.Unknown;
        /// <summary>
        /// センサーの現在値を表します
        /// </summary>
        protected int currentReading = UNKNOWN;
        /// <summary>
        /// 以前センサーから取得した値を表します
        /// </summary>
        protected int lastValue = UNKNOWN;
        /// <summary>
        /// 下限重度の閾値を表します
        /// </summary>
        protected int lowerThresholdCritical = UNKNOWN;
        /// <summary>
        /// 下限重度の復帰閾値を表します
        /// </summary>
        protected int lowerThresholdCriticalRecover = UNKNOWN;
        /// <summary>
        /// 下限中度の閾値を表します
        /// </summary>
        protected int lowerThresholdNonCritical = UNKNOWN;
        /// <summary>
        /// 下限中度の復帰閾値を表します
        /// </summary>
        protected int lowerThresholdNonCriticalRecover = UNKNOWN;
        /// <summary>
        /// 上限重度の閾値を表します
        /// </summary>
        protected int upperThresholdCritical = UNKNOWN;
        /// <summary>
        /// 上限重度の復帰閾値を表します
        /// </summary>
        protected int upperThresholdCriticalRecover = UNKNOWN;
        /// <summary>
        /// 上限中度の閾値を表します
        /// </summary>
        protected int upperThresholdNonCritical = UNKNOWN;
        /// <summary>
        /// 上限中度の復帰閾値を表します
        /// </summary>
        protected int upperThresholdNonCriticalRecover = UNKNOWN;
        /// <summary>
        /// センサーID
        /// </summary>
        protected int sensorID = UNKNOWN;
        #endregion
        #endregion

        #region ログ制御変数
        //ログ量
        LogLimit updateLogLimit = new LogLimit(SoftWareInfomation.LOG_LIMIT_UPDATE);
        /// <summary>
        /// Each instance holds its own LogLimit objects, one for update errors and one for
        /// alert-sending errors.
        /// </summary>
        LogLimit sendAlertLogLimit = new LogLimit(SoftWareInfomation.LOG_LIMIT_SEND_ALERT);
        #endregion

        #region コンストラクタ
        /// <summary>
        /// サブクラスのコンストラクタからの呼び出しに応じて、インスタンスを初期化します。
        /// <br /> また、Win32API機能へのディレクトリ情報Priorityの設定を行う。
        /// <param name="name">センサの名称</param>
        /// <param name="sensorType">センサーの種類</param>
        /// <param name="detailSensorType">センサーの詳細な種類</param>
        /// <param name="isShutdown">シャットダウンするかどうか</param>
        /// <param name="ioControlCode">ドライバへ要求を送るときに指定するセンサーを特定するためのコード</param>
        /// <param name="sensorNumber">センサー番号を表すための項目番号</param>
        /// <param name="sensorID">センサーID</param>
        /// </summary>
        public ESM_Sensor(string name, 
            SensorType sensorType, 
            DetailSensorType detailSensorType, 
            bool isShutdown, 
            uint ioControlCode, 
            int sensorNumber, 
            int sensorID)
        {
            // Every construction calls InitDLLDirectory before any field is set.
            IWin32ApiAccessor win32Api = Win32ApiAccessor.GetInstace();
            //DLLディレクトリ情報設定
            win32Api.InitDLLDirectory();
            
            this.name = name;
            this.ioControlCode = ioControlCode;
            this.sensorType = sensorType;
            this.sensorNumber = sensorNumber;
            this.detailSensorType = detailSensorType;
            // Both statuses start at Normal, so the first Update compares against Normal. A sensor
            // that is abnormal on its first sample therefore counts as changed and can raise
            // alerts.
            this.currentStatus = SensorStatus.Normal;
            this.lastStatus = SensorStatus.Normal;
            this.sensorID = sensorID;
            this.isShutdown = isShutdown;
        }
        #endregion

        #region ESM_Sensorのメソッド宣言
        /// <summary>
        /// センサーの情報を更新します
        /// </summary>
        /// <param name="handleFile">ハンドル</param>
        /// <returns>取得処理が成功したらtrue(IoControlCodeが不正な場合を除く)</returns>
        protected bool Update(IntPtr handleFile)
        {
            // 値を更新する前に、currentに格納された値をlastに移動する
            lastStatus = currentStatus;
            lastValue = currentReading;

            // With monitoring off the sensor reads as UNKNOWN with status Unknown. IsStatusChanged
            // may then report a change, but VerifyStatusChange also returns false with monitoring
            // off, so no alert follows.
            if (isMonitoringEnable == false)
            {
                currentReading = UNKNOWN;
                currentStatus = SensorStatus.Unknown;
                return false;
            }
            try
            {
                //センサーの値を取得し、正常、異常の判定を行い、stateに格納する
                currentReading = ObtainCurrentReading(handleFile);
                // The status rule receives lastStatus, the status from before this sample.
                currentStatus = ObtainCurrentStatus(lastStatus);
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.TRACE, "Success to update SensorID:" + sensorID + "(" + sensorType + ")");
                return true;
            }
            catch (SensorIsNotImplementedException)
            {
                // Marks the sensor so the caller can remove it, and sets its reading and status to
                // UNKNOWN.
                IsImplemented = false;
                currentReading = UNKNOWN;
                currentStatus = SensorStatus.Unknown;
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.DEBUG, "Failure to update value SensorID:" + sensorID + ". Target sensor is not implemened.");
                return false;
            }
            catch (IoControlException)
            {
                // Other failures keep the sensor but leave it unknown for this sample. Only the
                // generic case goes through the rate-limited log.
                currentReading = UNKNOWN;
                currentStatus = SensorStatus.Unknown;
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, "IoControl Error occurs. Failure to update value of SensorID:" + sensorID);
                return false;
            }
            catch (Exception e)
            {
                currentReading = UNKNOWN;
                currentStatus = SensorStatus.Unknown;
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, e.Message + " Failure to update SensorID:" + sensorID + "(" + sensorType + ")", ref updateLogLimit);
                return false;
            }
        }

        /// <summary>
        /// サブクラスでセンサの状態取得処理を行います。
        /// <br /> センサの状態を判定して結果を返します
        /// </summary>
        /// <param name="previousStatus"></param>
        /// <returns></returns>
        protected abstract SensorStatus ObtainCurrentStatus(SensorStatus previousStatus);

        /// <summary>
        /// サブクラスでセンサの値を取得する処理を行います。
        /// </summary>
        protected abstract int ObtainCurrentReading(IntPtr handleFile);

        /// <summary>
        /// 閾値情報を更新する処理を行います。
        /// サブクラスで実装されない場合はInitThresholdDataメソッドで初期化する必要があります。
        /// </summary>
        /// <param name="handleFile">ハンドル</param>
        protected abstract void UpdateThreshold(IntPtr handleFile);

        /// <summary>
        /// センサから最新情報を取得して、ステータスが直近値と異なる場合はtrueを返す
        /// 異なる場合は、ステータス/センサ値を共に直近値にして、falseを返す。
        /// </summary>
        /// <param name="handleFile">ハンドル</param>
        /// <returns>ステータスが直近値と異なる場合はtrue</returns>
        protected bool VerifyStatusChange(IntPtr handleFile)
        {
            if (isMonitoringEnable == false)
            {
                // Matches Update with monitoring off, and no change is confirmed.
                currentReading = UNKNOWN;
                currentStatus = SensorStatus.Unknown;
                return false;
            }
            try
            {
                // Keeps the status and reading from Update so they can be restored.
                SensorStatus temporaryStatus = currentStatus;
                int temporaryValue = currentReading;
                currentReading = ObtainCurrentReading(handleFile);
                currentStatus = ObtainCurrentStatus(lastStatus);
                // A fresh status that differs from both the Update result and the previous pass is
                // dropped in favour of the Update result. With lastStatus Normal and Update giving
                // LowerNonCritical: a re-read of LowerNonCritical keeps it and returns true; a
                // re-read of LowerCritical is reverted to LowerNonCritical and also returns true;
                // a re-read of Normal stays Normal and returns false.
                if (currentStatus != temporaryStatus && currentStatus != lastStatus)
                {
                    currentStatus = temporaryStatus;
                    currentReading = temporaryValue;
                }
                // Returning false leaves currentStatus equal to lastStatus, so the short-lived
                // change raises no alert.
                if (currentStatus == lastStatus)
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                // A read failure makes the sensor unknown and reports no change.
                currentReading = UNKNOWN;
                currentStatus = SensorStatus.Unknown;
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, e.Message + " Failure to Verify status change at " + Name + "(" + sensorType + ")");
                return false;
            }
            return true;
        }

        /// <summary>
        /// アラート送信のためにセンサの閾値情報を取得します
        /// </summary>
        /// <param name="alertTableInfo"></param>
        /// <returns></returns>
        protected int GetAlertThreshold(string alertTableInfo)
        {
            // Maps a threshold field name given as text to that field's current value. Any other
            // text, including a name with different case, gives UNKNOWN.
            switch (alertTableInfo)
            {
                case "upperThresholdCritical":
                    return upperThresholdCritical;
                case "upperThresholdNonCritical":
                    return upperThresholdNonCritical;
                case "lowerThresholdCritical":
                    return lowerThresholdCritical;
                case "lowerThresholdNonCritical":
                    return lowerThresholdNonCritical;
                case "upperThresholdCriticalRecover":
                    return upperThresholdCriticalRecover;
                case "upperThresholdNonCriticalRecover":
                    return upperThresholdNonCriticalRecover;
                case "lowerThresholdCriticalRecover":
                    return lowerThresholdCriticalRecover;
                case "lowerThresholdNonCriticalRecover":
                    return lowerThresholdNonCriticalRecover;
                default:
                    return UNKNOWN;
            }
        }

        /// <summary>センサ番号を決定します
        /// <br />引数のコードをリストの各値と比較し、一致した場合はそのindexに1を加えた値を返します
        /// <br /> 一致しなかった場合は、UNKNOWNを返します
        /// </summary>
        /// <param name="ioControlCode">センサーを特定するためのコード</param>
        /// <param name="ioControlList">コードのリスト</param>
        /// <returns></returns>
        protected static int ObtainSensorNumber(UInt32 ioControlCode, UInt32[] ioControlList)
        {
            // Positions are 1-based, so a code at index 0 gives 1. If a code appears twice, its
            // first position wins.
            for (int i = 0; i < ioControlList.Length; i++)
            {
                if (ioControlCode == ioControlList[i])
                {
                    return i + 1;
                }
            }
            log.OutputLog((uint)ESM_SensorConfig.LogLevel.WARN, "This ioControlCode is not support :0x" + ioControlCode.ToString("X"));
            return UNKNOWN;
        }

        /// <summary>
        /// 状態変化に応じてESMアラートを送信します
        /// Status条件を満たさない場合は、Senderに通知しない
        /// </summary>
        protected bool SendAlert()
        {
            // Called after a confirmed change, so lastStatus and currentStatus are the two ends of
            // the transition.
            log.OutputLog((uint)ESM_SensorConfig.LogLevel.DEBUG, Name + " status is changed :" + lastStatus + " -> " + currentStatus);
            //異常検出機能On/Offチェック
            if (!ESM.AS.Provider.WS.Monitoring.IsEnable)
            {
                // With the global Monitoring switch off, no alert is sent but true is still
                // returned.
                return true;
            }

            if (CurrentStatus == SensorStatus.Unknown)
            {
                // Without this check, the stepping loop below would walk down one level at a time
                // towards Int32.MinValue.
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.TRACE, "Can not create alert information due to current status is unknown");
                return false;
            }
            try
            {
                SensorStatus start;

                if (LastStatus == SensorStatus.Unknown)
                {
                    // An Unknown previous status is treated as Normal. A move from Unknown to
                    // LowerCritical therefore alerts Normal to LowerNonCritical, then
                    // LowerNonCritical to LowerCritical, and a move from Unknown to Normal alerts
                    // nothing.
                    start = SensorStatus.Normal;
                }
                else
                {
                    start = LastStatus;
                }
                SensorStatus nextStatus = start;
                AlertSending alertSending = null;
                // One AlertSending is created per adjacent step, using the enum values: from
                // Normal (0) to LowerCritical (-2) the loop creates (0, -1) and then (-1, -2). A
                // step with no matching table row sends nothing, and the walk goes on.
                while (CurrentStatus != nextStatus)
                {
                    if (CurrentStatus > nextStatus)
                    {
                        // nextStatus is derived from start, the origin of the step, which moves
                        // one level each iteration.
                        nextStatus = start + 1;
                    }
                    else if (CurrentStatus < nextStatus)
                    {
                        nextStatus = start - 1;
                    }
                    alertSending = new AlertSending(this, start, nextStatus, SoftWareInfomation.LocalID);
                    if (alertSending.isEnable)
                    {
                        //標準アラートセットの作成
                        object[] alertValues = CreateAlertValues(alertSending.AlertInfo, SoftWareInfomation.LocalID);
                        alertSending.Send(alertValues);
                    }
                    start = nextStatus;
                }
            }
            catch (Exception e)
            {
                // An exception stops the remaining steps and is logged through this sensor's rate
                // limit; the method still returns true.
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, e.Message + " Failure to send alert information of " + Name, ref sendAlertLogLimit);
            }
            return true;
        }

        /// <summary>
        /// アラートテーブルの値の作成を行います。標準アラートの作成の関数を呼び出しています。
        /// <br /> 社内サーバ用アラートの作成は、社内サーバが独自に実装を行ってください。
        /// </summary>
        /// <param name="alertInfo">アラートテーブルから取得したエントリーの配列</param>
        protected abstract object[] CreateAlertValues(string[] alertInfo, SoftWareInfomation.LocaleID localeID);

        /// <summary>
        /// 閾値情報に格納されているメンバ変数を未定義にします
        /// </summary>
        protected void InitThresholdValue()
        {
            // All eight thresholds are reset together, including any a subclass never reads.
            upperThresholdCritical = UNKNOWN;
            upperThresholdCriticalRecover = UNKNOWN;
            upperThresholdNonCritical = UNKNOWN;
            upperThresholdNonCriticalRecover = UNKNOWN;
            lowerThresholdCritical = UNKNOWN;
            lowerThresholdCriticalRecover = UNKNOWN;
            lowerThresholdNonCritical = UNKNOWN;
            lowerThresholdNonCriticalRecover = UNKNOWN;
        }

        /// <summary>
        /// メンバ変数「センサ状態」が直近値と異なるかを判定し、結果を返す
        /// メンバ変数「センサ状態」が直近値と異なる場合はtrueを返す
        /// メンバ変数「センサ状態」が直近値と一致する場合はfalseを返す
        /// </summary>
        /// <returns>メンバ変数「センサ状態」が直近値と異なる場合はtrue</returns>
        protected bool IsStatusChanged()
        {
            // Compares against lastStatus, which Update sets to the previous sample's status, so
            // the result only means something after Update has run.
            if (CurrentStatus != LastStatus)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 閾値を返します(数値) <br />
        /// 温度センサー以外で閾値が未定義の場合はINVALID_VALUEを返します
        /// </summary>
        /// <param name="thresholdValue"></param>
        /// <returns></returns>
        private int ReturnThreshold(int thresholdValue)
        {
            // The same rule as CurrentReading: UNKNOWN becomes INVALID_VALUE, except for
            // Temperature, which passes Int32.MinValue through.
            if ((sensorType != SensorType.Temperature) && thresholdValue == UNKNOWN)
            {
                    return INVALID_VALUE;
            }
            return thresholdValue;
        }
        #endregion

    }
}
