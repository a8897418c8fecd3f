/*
 * Holds the state that the download steps share and the helpers they use. Each instance owns one
 * library Phone, and the constructor hooks the phone's event so that every message the phone
 * reports is printed and also added to callBackLog; ClearCallBackLog and RecordCallBacks let a
 * step empty that log and then read it back. The public fields are the inputs a host sets before a
 * step (port, programmer name, sleep times, options) and the outputs a step leaves behind (error
 * code, library error code, error text, time, callback text). Connection and disconnection go
 * through ConnectToPhone_Simple and DisconnectFromServer, and VerifyPhoneConnect polls the
 * connection state.
 */
namespace SwDownload
{
    using System;
    using System.Text;
    using System.Threading;
    using QC.QMSLPhone;
    using QC.QTMDotNetKernelInterface;

    public partial class SwDownloadTest
    {
        // Options of the QCN, NOR and CDT steps; the phone takes them as bytes, No 0 and Yes 1.
        public enum SelectOption
        {
            No,
            Yes
        }

        // The fill of QPHONEMS_FireHose_Empty: zeros or 0xFF.
        public enum EMPTY_PATTEN
        {
            EMPTY_PATTEN_ALL_0,
            EMPTY_PATTEN_ALL_1
        }

        /// <summary>
        /// Verify_Error_Type prints SwDownloadErrCode through this enum, so a code outside the
        /// defined values prints as its bare number, not a name.
        /// </summary>
        public enum ErrorCodes
        {
            PASS = 0,
            /// <summary>
            /// The members after PASS take 1, 2, 3 and so on in order, and tests compare them as
            /// (int). Inserting a member shifts every code after it.
            /// </summary>
            DLOAD_SEND_NO_OP_FAIL_PHONE_NULL,
            DLOAD_SEND_NO_OP_WITH_RETRIES_FAIL_PHONE_NULL,
            QPHONEMS_UPLOADEMMCUSERPARTITIONIMAGE_FAIL_PHONE_NULL,
            QPHONEMS_UPLOADEMMCUSERPARTITIONIMAGE_FAIL_BUILD_DIR_NOT_EXIST,
            QPHONEMS_UPLOADEMMCUSERPARTITIONIMAGE_FAIL_EMMC_USER_PRATITION_IMAGE_FILE_NOT_EXIST,
            QPHONEMS_UPLOADEMMCUSERPARTITIONIMAGE_FAIL_ARM_PRG_FILE_NOT_EXIST,
            QPHONEMS_DOWNLOADQCNFILEFROMPHONE_FAIL_NVDEF_FILE_NOT_FOUND,
            QPHONEMS_DOWNLOADQCNFILEFROMPHONE_FAIL_NV_LOADNVSFROMMOBILE,
            QPHONEMS_UPLOADQCNFILETOPHONE_FAIL_QCNFILE_NOT_FOUND,
            QPHONEMS_UPLOADQCNFILETOPHONE_FAIL_NV_WRITENVSTOMOBILE,
            QPHONEMS_BACKUPNVFROMMOBILETOQCN_FAIL_CONNECT,
            SENDSPC_FAIL,
            CHECKDEVICESTATUS_FAIL
        }

        // Search entries in the meta build structure.
        const int MAX_META_BUILD_SEARCH_FILE_ENTRY = 100;
        // User partition entries, one for each rawprogram/patch pair of QPHONEMS_UploadEmmcImages_FireHose.
        const int MAX_EMMC_USER_PARTITION_ENTRY = 10;

        // Shared by every instance and process, so that runs sharing the image folder never build and
        // check the same pattern file at once.
        static readonly Mutex rawprogram_mutex = new Mutex(false, "Global\\SwDownloadTest.rawprogram_mutex");

        /// <summary>
        /// One Phone per instance, so the connection state and everything the phone keeps belong to
        /// this SwDownloadTest alone.
        /// </summary>
        readonly Phone phone = new Phone();
        readonly StringBuilder callBackLog = new StringBuilder();

        /// <summary>
        /// These are public fields because the example host assigns them by name through
        /// Type.GetField, which finds public members only.
        /// </summary>
        public int iPortNumber;
        public string sARMPRGFileName = "";
        public int iSleepTimeToDOWNLOADmode;
        public int iSleepTimeToGOcommand;
        public SelectOption bUseTrustedMode;
        public SelectOption bSkipGoToDownload;
        /// <summary>
        /// These are outputs the steps fill in; a host reads them after each call, as Program does
        /// with SwDownloadErrCode.
        /// </summary>
        public int SwDownloadErrCode;
        public int QMSLErrorCode;
        public string SwDownloadErrorInfo = "";
        public double SwDownloadTestTime;
        public string sCallBackInfo = "";

        public SwDownloadTest()
        {
            // Without this subscription the phone's messages would reach neither the console nor
            // callBackLog.
            phone.OnSwDownloadEvent += new SwDownloadEventHandler(phone_OnSwDownloadEvent);
        }

        void UpdateDebugWindow(string message)
        {
            Console.WriteLine(message);
        }

        void phone_OnSwDownloadEvent(object sender, string information)
        {
            // The log is appended before it is printed, so RecordCallBacks also sees a message
            // whose printing throws.
            callBackLog.AppendLine(information);
            UpdateDebugWindow(information);
        }

        void ClearCallBackLog()
        {
            callBackLog.Clear();
        }

        void RecordCallBacks(out string log)
        {
            log = callBackLog.ToString();
        }

        void Verify_Error_Type(bool bException)
        {
            // The bool only picks the wording. For example, code 12 with true prints "Error
            // SENDSPC_FAIL (exception)".
            UpdateDebugWindow(String.Format("Error {0} ({1})", (ErrorCodes)SwDownloadErrCode, bException ? "exception" : "failed check"));
        }

        [QTMTest(Description = "Connects to the phone on COM port iPortNumber.")]
        public bool ConnectToPhone_Simple()
        {
            UpdateDebugWindow("------------------------ConnectToPhone_Simple------------------------\r\n");
            try
            {
                // In the stub, a port below 1 throws and lands in the catch below, so the step
                // returns false rather than throwing.
                phone.ConnectToServer(iPortNumber);
                if (phone.IsPhoneConnected())
                {
                    UpdateDebugWindow("Connected to the phone on COM" + iPortNumber);
                    return true;
                }
                UpdateDebugWindow("The phone on COM" + iPortNumber + " is not connected");
            }
            catch (Exception ex)
            {
                UpdateDebugWindow("Failed to connect to the phone on COM" + iPortNumber + ": " + ex.Message);
            }
            return false;
        }

        [QTMTest(Description = "Disconnects from the phone.")]
        public bool DisconnectFromServer()
        {
            try
            {
                phone.DisconnectServer();
                return true;
            }
            catch (Exception ex)
            {
                UpdateDebugWindow(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Checks the connection up to tries times and sleeps only between checks. With tries 3 and
        /// delay 100 that is checks at about 0, 100 and 200 ms. If tries is 0 or less, it returns
        /// false without checking.
        /// </summary>
        bool VerifyPhoneConnect(int tries, int delayMilliSecs)
        {
            for (int iter = 0; iter < tries; iter++)
            {
                if (iter > 0)
                {
                    Thread.Sleep(delayMilliSecs);
                }
                if (phone.IsPhoneConnected())
                {
                    return true;
                }
            }
            UpdateDebugWindow(String.Format("The phone is not connected after {0} tries", tries));
            return false;
        }

        /// <summary>
        /// Like C memset, but count must not exceed dest.Length, or AsSpan throws
        /// ArgumentOutOfRangeException; value is cut to its low byte.
        /// </summary>
        static void memset(byte[] dest, int value, int count)
        {
            dest.AsSpan(0, count).Fill((byte)value);
        }

        /// <summary>
        /// Like C memcmp, it gives the sign of the first differing byte: {1,2} against {1,3} with
        /// count 2 is negative. Both arrays need at least count bytes, and count must fit in an
        /// int.
        /// </summary>
        static int memcmp(byte[] b1, byte[] b2, UIntPtr count)
        {
            return b1.AsSpan(0, (int)count).SequenceCompareTo(b2.AsSpan(0, (int)count));
        }
    }
}
