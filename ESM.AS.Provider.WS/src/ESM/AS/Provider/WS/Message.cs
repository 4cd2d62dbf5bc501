/*
 * Fixed texts for log and error messages. The three setup messages start with
 * SoftWareInfomation.NAME, which is the Japanese or English product name depending on the current
 * culture.
 */
namespace ESM.AS.Provider.WS
{
    public static class Message
    {
        public static readonly string MESSAGE_REGISTRY_NOT_FOUND_EXCEPTION = "Basic information of sensor is not found from registry [Registry Path]:";

        public static readonly string MESSAGE_FILE_HANDLE_COLSE_EXCEPTION = "Handle file cannot close [file Handle]:";

        /// <summary>
        /// Static readonly, so the product name is fixed once when this class is initialized and
        /// does not follow later culture changes.
        /// </summary>
        public static readonly string MESSAGE_SETUP_START = SoftWareInfomation.NAME + " setup starts";

        public static readonly string MESSAGE_SETUP_FAILURE = SoftWareInfomation.NAME + " fails to set up";

        public static readonly string MESSAGE_SETUP_COMPLETE = SoftWareInfomation.NAME + " setup is complete";
               
        public static readonly string MESSAGE_DEFICIENT_STATUS = "Lack of information for CurrentRading calculation";

        /// <summary>
        /// Starts with a space so it can be appended directly after a sensor type name.
        /// </summary>
        public static readonly string MESSAGE_MONITORNING_START = " sensor monitoring starts";
    }
}
