/*
 * Looks up the alert-table row for one sensor status transition and raises it as an ESM alert. The
 * constructor records the sensor's type, detail type, shutdown setting and the two statuses,
 * chooses the table file and its encoding from the locale, and scans the CSV at once. The first
 * matching row is kept in alertInfo; it is null when the file is missing, too large or unreadable,
 * or when no row matches. Callers check isEnable before calling Send, which builds an Alert from
 * fixed column positions of that row and reports it. Failures are logged, not thrown.
 */
using System;
using System.Text;
using System.IO;

using Microsoft.VisualBasic.FileIO;

using ESM;
using ESM.AS.Common.Alert;

namespace ESM.AS.Provider.WS
{
    /// <summary>
    /// One instance covers one step between two statuses, and its row is read only once, in the
    /// constructor.
    /// </summary>
    public class AlertSending
    {
        #region メンバ変数
        /// <summary>
        /// センサ名を格納する変数です。
        /// </summary>
        private string sensorName = null;

        /// <summary>
        /// <c>alertTableInfo.csv</c>から取得したアラート情報見出し行を除く全情報を格納する配列です。
        /// </summary>
        private string[] alertInfo = null;

        /// <summary>
        /// アラートソースファイル
        /// </summary>
        protected string alertDataSorce = null;

        /// <summary>
        /// 言語コード
        /// </summary>
        protected string languageCode = null;
        #region SIFT_JIS
        /// <summary>
        /// Shift JIS
        /// </summary>
        private static String SIFT_JIS = "shift_jis";
        #endregion
        #region UTF8
        /// <summary>
        /// UTF8
        /// </summary>
        private static String UTF8 = "UTF-8";
        #endregion

        /// <summary>
        /// 状態変化前の状態を格納する変数です。
        /// </summary>
        private ESM_Sensor.SensorStatus previousStatus;

        /// <summary>
        /// 状態変化後の状態を格納する変数です。
        /// </summary>
        private ESM_Sensor.SensorStatus currentStatus;

        /// <summary>
        /// センサ大分類を格納する変数です。
        /// </summary>
        private ESM_Sensor.SensorType type;

        /// <summary>
        /// センサ種別を格納する変数です。
        /// </summary>
        private ESM_Sensor.DetailSensorType detailType;

        /// <summary>
        /// エラー時の対処方法を格納する変数です。
        /// </summary>
        private ESM_Sensor.ErrorResponse errorResponse;

        #region ALERT_FILE_SIZE_LIMIT
        /// <summary>
        /// アラートファイルサイズの上限値
        /// </summary>
        private static long ALERT_FILE_SIZE_LIMIT = 51200;//50KByte
        #endregion

        /// <summary>
        /// ログインスタンスを格納する変数です。
        /// </summary>
        private static TraceLogWS log = TraceLogWS.GetInstance();
        #endregion

        #region TableItem
        /// <summary>
        /// アラートテーブルの項目名に対応した識別子です。
        /// </summary>
        public enum TableItem
        {
            /// <summary>
            /// センサ大分類
            /// </summary>
            SensorType = 0,

            /// <summary>
            /// センサ種別
            /// </summary>
            DetailType = 1,

            /// <summary>
            /// エラー時の対処方法
            /// </summary>
            OperationOfError = 2,

            /// <summary>
            /// 状態変化前のステータス
            /// </summary>
            PreviousStatus = 3,

            /// <summary>
            /// 状態変化後のステータス
            /// </summary>
            CurrentStatus = 4,

            /// <summary>
            /// イベントID
            /// </summary>
            EventID = 5,
            
            /// <summary>
            /// トラップ名
            /// </summary>
            TrapName = 6,

            /// <summary>
            /// イベントソース
            /// </summary>
            EventSource = 7,

            /// <summary>
            /// アラートタイプ
            /// </summary>
            AlertType = 8,

            /// <summary>
            /// ESM種別
            /// </summary>
            ESMKind = 9,

            /// <summary>
            /// ダイアログ用詳細情報
            /// </summary>
            DetailInfo =10,

            /// <summary>
            /// 対応方向
            /// </summary>
            DealMethod = 11,
            
            /// <summary>
            /// 閾値返却設定
            /// </summary>
            ReturnedThreshold = 12
        }
        #endregion

        /// <summary>
        /// センサ情報を取得できたかを表します。
        /// 取得できた場合はtrue、取得できなかった場合はfalseを返します。
        /// </summary>
        public bool isEnable
        {
            get
            {
                // A null row means the file was missing, oversized or unreadable, or that no line
                // matched. Send indexes into alertInfo, so it must not be called in that case.
                if (alertInfo == null)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// アラートテーブルから取得した情報を返します。
        /// </summary>
        public string[] AlertInfo
        {
            get
            {
                // Send edits this same array in place, so after a Send its "N/A" entries read as
                // empty strings.
                return alertInfo;
            }
        }

        #region コンストラクタ
        /// <summary>
        /// Leaves alertInfo null, so isEnable is false for an instance built this way.
        /// </summary>
        protected AlertSending() { }
        /// <summary>
        /// 状態変化情報を設定して初期化を行います。
        /// </summary>
        /// <param name="sensorInstance">状態変化したセンサ情報</param>
        /// <param name="previousStatus">状態変化前の状態</param>
        /// <param name="currentStatus">状態変化後の状態</param>
        /// <param name="localeID">ロケールID</param>
        public AlertSending(ESM_Sensor sensorInstance, 
                            ESM_Sensor.SensorStatus previousStatus,
                            ESM_Sensor.SensorStatus currentStatus,
                            SoftWareInfomation.LocaleID localeID)
        {
            // The statuses, type and detail type are stored because CheckAlertDataCondition
            // compares their enum names with the CSV columns.
            this.previousStatus = previousStatus;
            this.currentStatus = currentStatus;
            this.type = sensorInstance.Type;
            this.detailType = sensorInstance.DetailType;
            this.sensorName = sensorInstance.Name;            
            
            // Only the ja locale uses the Shift JIS table. Every other locale falls back to the
            // UTF-8 table, so each file must be saved in the encoding chosen here.
            if (localeID == SoftWareInfomation.LocaleID.ja)
            {
                this.languageCode = SIFT_JIS;
                this.alertDataSorce = SoftWareInfomation.ALERT_FILE_JA;
            }
            else
            {
                this.languageCode = UTF8;
                this.alertDataSorce = SoftWareInfomation.ALERT_FILE_EN;
            }
            
            // The shutdown flag becomes an ErrorResponse so it can be matched by name against the
            // OperationOfError column.
            if (sensorInstance.IsShutdown == false)
            {
                this.errorResponse = ESM_Sensor.ErrorResponse.NonShutdown;
            }
            else
            {
                this.errorResponse = ESM_Sensor.ErrorResponse.Shutdown;
            }

            // Runs last, after every field the matching reads has been set.
            alertInfo = this.GetAlertData();            
        }
        #endregion

        /// <summary>
        /// ESMアラートインスタンスを生成して、Sender.csへインスタンスを渡します。
        /// </summary>
        /// <param name="values">アラートSenderへ渡すデータ。詳細はSender.csに定義しています</param>
        public void Send(object[] values)
        {
            UInt32 alertID = 0;
            // Blanks "N/A" cells in place, so the alert gets empty strings instead of the
            // placeholder. The change stays in alertInfo.
            for (int i = 0; i < alertInfo.Length; i++)
            {
                if (alertInfo[i] == "N/A")
                {
                    alertInfo[i] = "";
                }
            }
            try
            {
                // The EventID column is parsed as hexadecimal, so a cell of "1A" gives 26. A cell
                // that is not valid hex throws, and the catch below logs it.
                alertID = Convert.ToUInt32(alertInfo[(int)TableItem.EventID], 16);
                // Each argument is taken by its TableItem position, so the CSV column order must
                // follow that enum. The timestamp is the moment of sending, and values come from
                // the sensor's CreateAlertValues.
                Alert alert = new Alert(alertInfo[(int)TableItem.TrapName],
                                        alertID,
                                        alertInfo[(int)TableItem.EventSource],
                                        alertInfo[(int)TableItem.AlertType],
                                        alertInfo[(int)TableItem.ESMKind],
                                        DateTime.Now,
                                        alertInfo[(int)TableItem.DetailInfo],
                                        alertInfo[(int)TableItem.DealMethod],
                                        null,
                                        values);

                // A false result is logged with the alert ID and the Alert's ErrorCode. The {0:X2}
                // format pads the code to at least two uppercase hex digits, so 10 is written as
                // 0A.
                bool result = alert.ReportEvent(true, true, true);
                if (result == false)
                {
                    log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, "Failure to alert sending. [AlertID]:0x" + Convert.ToString(alertID, 16) + " [ErrorCode]:0x" + String.Format("{0:X2}", alert.ErrorCode));
                    return;
                }
            }
            catch (Exception e)
            {
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, e.Message + " Failure to alert sending.");
                return;
            }
            // Reached only when ReportEvent returned true.
            log.OutputLog((uint)ESM_SensorConfig.LogLevel.DEBUG, "Success to alert sending. [AlertID]:0x" + Convert.ToString(alertID, 16));
        }

        /// <summary>
        /// csvファイルからアラート情報を取得し、配列で値を返します。
        /// </summary>
        /// <returns>読み込んだalertTableInfo.csvエントリーを格納した列です。</returns>
        private string[] GetAlertData()
        {
            string[] csvData = null;
            TextFieldParser textFieldParser = null;

            //アラートテーブルの情報チェック
            if (!CheckFileSize())
            {
                // A missing or oversized table stops here, before any parsing, and leaves
                // alertInfo null.
                return null;
            }

            try
            {
                // The file is decoded with the encoding chosen in the constructor, and fields are
                // split on commas.
                textFieldParser = new TextFieldParser(alertDataSorce, System.Text.Encoding.GetEncoding(languageCode));
                textFieldParser.TextFieldType = FieldType.Delimited;
                textFieldParser.Delimiters = new String[] { "," };    //,で区切る                

                // Rows are read in order and the first match is returned. A specific row must
                // therefore come before a broader row with Undefined wildcards to take effect. A
                // row with fewer than five fields throws inside CheckAlertDataCondition, and the
                // catch ends the scan with null.
                while (false == textFieldParser.EndOfData)
                {
                    csvData = textFieldParser.ReadFields();
                    if (this.CheckAlertDataCondition(csvData))
                    {
                        return csvData;
                    }
                }
            }
            catch (Exception e)
            {
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, e.Message);
                return null;
            }
            finally
            {
                // Disposing the parser here closes the file on all three exits: a match, an
                // exception and the end of data.
                if (textFieldParser != null)
                {
                    // スコープの終了時にCloseが呼ばれるよう、usingを使用
                    using (textFieldParser) { }
                }
            }
            // Reached when no row matched; the caller then sees isEnable as false.
            return null;
        }

        /// <summary>
        /// アラート情報ファイルの状態をチェックして、問題なければtureを返します。
        /// </summary>
        /// <returns></returns>
        private bool CheckFileSize()
        {
            FileInfo fileInfo = null;

            try
            {
                // Refresh makes the Exists and Length checks reflect the file as it is now.
                fileInfo = new FileInfo(alertDataSorce);
                fileInfo.Refresh();
                if (!fileInfo.Exists)
                {
                    log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, "Alert infomation is not found.");
                    return false;
                }
                else if (ALERT_FILE_SIZE_LIMIT <= fileInfo.Length)
                {
                    // The limit is exclusive: a 51,200-byte file is rejected and a 51,199-byte
                    // file passes.
                    log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, "Alert infomation is not correct.");
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                // Errors such as an invalid path or denied access are logged and count as a failed
                // check.
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, e.Message + " Failure to get alert information");
                return false;
            }            
        }

        #region CheckAlertDataCondition
        /// <summary>
        /// センサタイプ、意味、対処方法、状態変化前、状態変化後(checkData中のindex番号 - TableItemで統一)が=センサの値と等しいか判定します。
        /// <br /> [センサタイプ](checkData[0])=センサタイプ(type)
        /// <br /> [意味](checkData[1])=センサタイプ(detailType)
        /// <br /> [対処方法](checkData[2])=センサタイプ(errorResponse)
        /// <br /> [状態変化前](checkData[3])=センサタイプ(previousStatus)
        /// <br /> [状態変化後](checkData[4])=センサタイプ(currentStatus)
        /// <br /> 全て一致すればtrueを返す。
        /// </summary>
        /// <param name="alertData">アラートテーブルから読み込んだ1行分の情報</param>
        private bool CheckAlertDataCondition(String[] alertData)
        {            
            // Every column is compared with the enum member's name as text, so the CSV must spell
            // each name exactly as the enum does, case included.
            if (alertData[(int)TableItem.SensorType] == this.type.ToString())
            {
                // DetailType and OperationOfError accept the literal "Undefined" as a wildcard.
                // For example, the row Fan,Undefined,Undefined,Normal,LowerNonCritical matches any
                // fan going from Normal to LowerNonCritical, whatever its shutdown setting.
                if (alertData[(int)TableItem.DetailType] == (this.detailType.ToString()) || 
                    alertData[(int)TableItem.DetailType] == (ESM_Sensor.DetailSensorType.Undefined).ToString())
                {
                    if (alertData[(int)TableItem.OperationOfError] == this.errorResponse.ToString() || 
                        alertData[(int)TableItem.OperationOfError] == (ESM_Sensor.ErrorResponse.Undefined).ToString())
                    {
                        // The two statuses have no wildcard and must both match exactly.
                        if (alertData[(int)TableItem.PreviousStatus] == this.previousStatus.ToString() && 
                            alertData[(int)TableItem.CurrentStatus] == this.currentStatus.ToString())
                        {
                            return true;
                        }
                    }                                                   
                }
            }
            return false;
        }
        #endregion
    }
}
