/*
 * Test methods on the partial SwDownloadTest class that drive the shared phone object through
 * flash uploads, DLoad NOP pings, NV/QCN backup and restore, EFS sync, SPC sending and a mode
 * check. Most methods follow the same path: reset SwDownloadErrCode to PASS, check for a phone,
 * turn bare file names into paths under the BINARY_IMAGE_FOLDER_PATH global, make the phone call,
 * then log through UpdateDebugWindow and return a bool. Failures set an error code, call
 * Verify_Error_Type, and often use RecordCallBacks to save the callback log gathered since
 * ClearCallBackLog. The QCN methods insert port, panel and serial text into file names before the
 * first dot. They retry NV transfers and always turn NV item callbacks off in a finally block.
 */
using QC.QMSLPhone;
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO;
using QC.QTMDotNetKernelInterface;
using System.Management;

namespace SwDownload
{
    public partial class SwDownloadTest
    {
        /// <summary>
        /// Restores a block of eMMC sectors from an image file through the Firehose upload call.
        /// Success depends only on whether that call throws; the progress and error counts it fills
        /// by reference are not read afterwards. Unlike most tests here, this one neither resets
        /// nor sets SwDownloadErrCode.
        /// </summary>
        [QTMTest(Description = "Test expects a non QPST connection.")]
        [QTMParameter(ArgumentName = "startSector", DefaultValue = "0", Description = "start sector index, can be a positive number or NUM_DISK_SECTORS-n")]
        [QTMParameter(ArgumentName = "numPartitionSectors", DefaultValue = "256", Description = "empty sector number")]
        [QTMParameter(ArgumentName = "physicalPartitionNumber", DefaultValue = "0", Description = "the physical partition number of emmc")]
        [QTMParameter(ArgumentName = "sectorSizeInBytes", DefaultValue = "512", Description = "sector size in bytes")]
        public bool QPHONEMS_RestoreEmmcDataBlock_FireHose(uint physicalPartitionNumber,
                                                            string startSector,
                                                            uint numPartitionSectors,
                                                            uint sectorSizeInBytes,
                                                            string imagefile,
                                                            bool appendSerialNumber,
                                                            string serialNumber)
        {
            UpdateDebugWindow("--------------------------QPHONEMS_RestoreEmmcDataBlock_FireHose----------------------------\r\n");
            try
            {
                // The image folder comes from a global variable, so every relative image name
                // depends on the host setting BINARY_IMAGE_FOLDER_PATH before this test runs.
                string buildFolder = "";
                GlobalVariable.GetGlobalVariable("BINARY_IMAGE_FOLDER_PATH", out buildFolder);

                // An empty folder path also fails here, because Directory.Exists reports false for
                // it.
                if (!Directory.Exists(buildFolder))
                {
                    UpdateDebugWindow("Build directory does not exists !" + buildFolder);
                    return false;
                }

                // The serial suffix is added before the folder is joined, so it lands on the file
                // name. For example, "blk" with serial "1234" becomes "<folder>\blk_1234", with no
                // extension added.
                if (appendSerialNumber)
                {
                    imagefile += "_";
                    imagefile += serialNumber;
                }
                // Path.Combine returns imagefile unchanged when it is already rooted, so an
                // absolute image path skips the build folder but still gets the serial suffix.
                imagefile = Path.Combine(buildFolder, imagefile);

                if (!File.Exists(imagefile))
                {
                    UpdateDebugWindow(string.Format("File {0} does not exists!", imagefile));
                    return false;
                }

                // Both are filled by reference by the upload call. They start at zero so that a
                // call which leaves them untouched reads as no progress and no errors.
                float percentComplete = 0;
                float errorCount = 0;

                // startSector stays a string so the Firehose layer can interpret relative forms
                // itself; this method does not parse or range-check it.
                phone.QPHONEMS_UploadEmmcSingleImage_FireHose(physicalPartitionNumber,
                                                                startSector,
                                                                numPartitionSectors,
                                                                sectorSizeInBytes,
                                                                imagefile,
                                                                ref percentComplete,
                                                                ref errorCount);

                // Reached whenever the upload call returns normally, whatever errorCount holds.
                return true;
            }
            catch (Exception ex)
            {
                // The exception text is the only trace of the failure: no error code or callback
                // log is recorded on this path.
                UpdateDebugWindow("Exception: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sends one DLoad NOP packet and treats a normal return as success. It makes no retry or
        /// reconnect; the retrying variant below handles that.
        /// </summary>
        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_DLoad_SendNop(int timeoutMilliSec)
        {
            // Resetting to PASS first keeps a code left by an earlier test from being reported
            // against this one.
            SwDownloadErrCode = (int)ErrorCodes.PASS;
            // Stays false on the null-phone path, so Verify_Error_Type is told this failure is not
            // an exception. The catch block passes true instead.
            bool bException = false;

            if (phone == null)
            {
                UpdateDebugWindow("Failed to get the phone object");
                SwDownloadErrCode = (int)ErrorCodes.DLOAD_SEND_NO_OP_FAIL_PHONE_NULL;
                // The specific error code is set before Verify_Error_Type runs, so that call sees
                // the null-phone code rather than PASS.
                Verify_Error_Type(bException);
                return false;
            }

            UpdateDebugWindow("------------------------QPHONEMS_DLoad_SendNop------------------------\r\n");

            try
            {
                phone.QPHONEMS_DLoad_SendNop(timeoutMilliSec);
                UpdateDebugWindow("Successfully send the Dload Nop Packet");
                return true;
            }
            catch (Exception ex)
            {
                // On this path SwDownloadErrCode is still PASS; only the exception flag tells
                // Verify_Error_Type that something failed.
                Verify_Error_Type(true);
                UpdateDebugWindow(ex.Message);
            }
            // Reached only after the catch block has run.
            return false;
        }

        /// <summary>
        /// Sends a DLoad NOP and, when the send throws, tears the connection down, waits and
        /// reconnects before the next attempt. numberOfRetries is the total number of sends: 3
        /// allows at most three, and 0 or a negative value skips the loop and returns false at
        /// once.
        /// </summary>
        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_DLoad_SendNop_WithRetries(int timeoutMilliSec,
                                                        int numberOfRetries,
                                                        int delayInBetweenRetriesMilliSecs)
        {
            SwDownloadErrCode = (int)ErrorCodes.PASS;
            bool bException = false;

            // This check runs once; the reconnects inside the loop are assumed to keep phone
            // non-null.
            if (phone == null)
            {
                UpdateDebugWindow("Failed to get the phone object");
                SwDownloadErrCode = (int)ErrorCodes.DLOAD_SEND_NO_OP_WITH_RETRIES_FAIL_PHONE_NULL;
                Verify_Error_Type(bException);
                return false;
            }

            // Logs the same banner as the single-attempt test, so the log alone does not show
            // which variant ran.
            UpdateDebugWindow("------------------------QPHONEMS_DLoad_SendNop------------------------\r\n");

            int iter;
            // Each pass is one full attempt; the first success returns true straight from inside
            // the loop.
            for (iter = 0; iter < numberOfRetries; iter++)
            {
                try
                {
                    phone.QPHONEMS_DLoad_SendNop(timeoutMilliSec);
                    UpdateDebugWindow("Successfully send the Dload Nop Packet");
                    return true;
                }
                catch (Exception ex)
                {
                    // Verify_Error_Type is called once per failed attempt, so N failures produce N
                    // calls.
                    Verify_Error_Type(true);
                    UpdateDebugWindow(ex.Message);
                    // The disconnect, sleep and reconnect also run after the final failed attempt,
                    // so the method returns false holding a fresh connection.
                    DisconnectFromServer();
                    // The delay is in milliseconds and gives the device time between dropping the
                    // connection and the reconnect.
                    System.Threading.Thread.Sleep(delayInBetweenRetriesMilliSecs);
                    // The reconnect runs inside the catch block, so an exception it throws is not
                    // caught here and leaves the method.
                    ConnectToPhone_Simple();
                }
            }
            // Reached only when every attempt failed or numberOfRetries was not positive.
            return false;
        }

        /// <summary>
        /// Uploads an eMMC user-partition image using the flash programmer named by the
        /// sARMPRGFileName field and the trusted-mode, skip and sleep settings held in fields. A
        /// bare file name is joined to the build folder and must exist; a name that already has a
        /// directory part is passed on without an existence check. For example, "boot.mbn" becomes
        /// "&lt;folder&gt;\boot.mbn" and is checked, while "D:\img\boot.mbn" goes through as given.
        /// </summary>
        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_UploadEmmcUserParitionImage(string sEmmcUserPartitionImage)
        {
			SwDownloadErrCode = (int)ErrorCodes.PASS;
            bool bException = false;

            if(phone == null)
            {
                UpdateDebugWindow("Failed to get the phone object");
                SwDownloadErrCode = (int)ErrorCodes.QPHONEMS_UPLOADEMMCUSERPARTITIONIMAGE_FAIL_PHONE_NULL;
                Verify_Error_Type(bException);
                return false;
            }
            // The same global folder is used to resolve both the image and the programmer.
            string buildFolder = "";
            GlobalVariable.GetGlobalVariable("BINARY_IMAGE_FOLDER_PATH", out buildFolder);

            if(!Directory.Exists(buildFolder))
            {
                UpdateDebugWindow("Build directory does not exists !" + buildFolder);
                SwDownloadErrCode = (int)ErrorCodes.QPHONEMS_UPLOADEMMCUSERPARTITIONIMAGE_FAIL_BUILD_DIR_NOT_EXIST;
                Verify_Error_Type(bException);
                return false;
            }

            // GetDirectoryName returns an empty string for a bare file name; only that case
            // triggers folder resolution and the existence check.
            string dirPath = Path.GetDirectoryName(sEmmcUserPartitionImage);
            if (dirPath.Length == 0)
            {
                sEmmcUserPartitionImage = Path.Combine(buildFolder, sEmmcUserPartitionImage);

                if (!File.Exists(sEmmcUserPartitionImage))
                {
                    UpdateDebugWindow(string.Format("File {0} does not exists!", sEmmcUserPartitionImage));
					SwDownloadErrCode = (int)ErrorCodes.QPHONEMS_UPLOADEMMCUSERPARTITIONIMAGE_FAIL_EMMC_USER_PRATITION_IMAGE_FILE_NOT_EXIST;
                    Verify_Error_Type(bException);
                    return false;
                }
            }

            // An empty programmer name skips resolution, and the empty string is passed to the
            // phone call as is.
            if (sARMPRGFileName.Length != 0)
            {
                dirPath = Path.GetDirectoryName(sARMPRGFileName);
                if (dirPath.Length == 0)
                {
                    // The resolved path is written back to the sARMPRGFileName field. Later calls
                    // therefore see a name with a directory part and pass it on without joining or
                    // checking it again.
                    sARMPRGFileName = Path.Combine(buildFolder, sARMPRGFileName);

                    if (!File.Exists(sARMPRGFileName))
                    {
                        UpdateDebugWindow(string.Format("File {0} does not exists!", sARMPRGFileName));
                        SwDownloadErrCode = (int)ErrorCodes.QPHONEMS_UPLOADEMMCUSERPARTITIONIMAGE_FAIL_ARM_PRG_FILE_NOT_EXIST;
                        Verify_Error_Type(bException);
                        return false;
                    }
                }
            }
            
            UpdateDebugWindow("------------------------QPHONEMS_UploadEmmcUserParitionImage------------------------\r\n");
            UpdateDebugWindow(string.Format("Dir Location: {0} \r\n\r\n Programming FlashProgrammer: {1} \r\n\r\n eMMCBootLoader: {2}\r\n\r\n", buildFolder, sARMPRGFileName, sEmmcUserPartitionImage));
            // Timing starts after validation, so SwDownloadTestTime measures only the phone call
            // and its error handling.
            var startTime = DateTime.Now;

            try
            {
                // Clearing the callback log here means RecordCallBacks on failure captures only
                // the callbacks from this upload.
                ClearCallBackLog();
                string message = "";
                // This local shadows the QMSLErrorCode field. It receives the library code by
                // reference and is copied to the field through this on both the success and
                // failure paths.
                uint QMSLErrorCode = 0;

                // The sleep fields hold seconds and stay as the host set them; the phone takes
                // milliseconds.
                phone.QPHONEMS_UploadEmmcUserParitionImage(sARMPRGFileName, sEmmcUserPartitionImage, (byte)bUseTrustedMode, (byte)bSkipGoToDownload, iSleepTimeToDOWNLOADmode * 1000, iSleepTimeToGOcommand * 1000, ref QMSLErrorCode);

                // Zero from the library means the upload succeeded; any other value falls through
                // to the failure path.
                if (QMSLErrorCode == 0)
                {
                    UpdateDebugWindow("----------------------eMMC User Partition Uploade Completed-----------------------------");
					// message is still empty on success, so this clears any error text left by an
					// earlier run.
					SwDownloadErrorInfo = message;
                    this.QMSLErrorCode = (int)QMSLErrorCode;
				return true;
                }
                this.QMSLErrorCode = (int)QMSLErrorCode;
                // The detailed error text is fetched only after a nonzero code, then kept in
                // SwDownloadErrorInfo for the caller.
                phone.GetLastSoftwareDownloadErrorInfo(out message);
                UpdateDebugWindow("Failed to program the device: " + message);
				SwDownloadErrorInfo = message;
                // The callback log goes into the shared sCallBackInfo field rather than an out
                // parameter.
                RecordCallBacks(out sCallBackInfo);
            }
            catch (Exception ex)
            {
                // Marks this failure as an exception so Verify_Error_Type can tell it apart from
                // the pre-checks, which pass false.
                bException = true;
                Verify_Error_Type(bException);
                UpdateDebugWindow("Exception: " + ex.Message);
                RecordCallBacks(out sCallBackInfo);
            }
            finally
            {
                // The finally block also runs after the success return, so SwDownloadTestTime is
                // set on every path that reached the phone call.
                var endTime = DateTime.Now;
                var timespan = endTime.Subtract(startTime);
				SwDownloadTestTime = timespan.TotalSeconds;
                UpdateDebugWindow("Total Test Time: " + timespan.TotalSeconds.ToString());
            }
            // Reached after a nonzero library code or an exception.
            return false;
        }

        /// <summary>
        /// Uploads a NOR image with a given flash programmer. The sARMPRGFileName parameter shadows
        /// the class field of the same name, so the resolved path stays local and the field is
        /// unchanged. Unlike the eMMC upload, the programmer name has no empty-name skip here, and
        /// failures leave SwDownloadErrCode untouched.
        /// </summary>
        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_UploadNORImage(string sARMPRGFileName, string sMBNFileName, 
            SelectOption SkipGoToDownload, SelectOption bDownloadReset)
        {
            if (phone == null)
            {
                UpdateDebugWindow("Failed to get the phone object");
                return false;
            }
            string buildFolder = "";
            GlobalVariable.GetGlobalVariable("BINARY_IMAGE_FOLDER_PATH", out buildFolder);

            if (!Directory.Exists(buildFolder))
            {
                UpdateDebugWindow("Build directory does not exists !" + buildFolder);
                return false;
            }

            // The MBN image is resolved and checked first, so a missing image is reported even if
            // the programmer is also missing.
            string dirPath = Path.GetDirectoryName(sMBNFileName);
            if (dirPath.Length == 0)
            {
                sMBNFileName = Path.Combine(buildFolder, sMBNFileName);

                if (!File.Exists(sMBNFileName))
                {
                    UpdateDebugWindow(string.Format("File {0} does not exists!", sMBNFileName));
                    return false;
                }
            }
            // A bare programmer name is joined to the build folder and must exist, like the image;
            // a name with a directory part is not checked.
            dirPath = Path.GetDirectoryName(sARMPRGFileName);
            if (dirPath.Length == 0)
            {
                sARMPRGFileName = Path.Combine(buildFolder, sARMPRGFileName);

                if (!File.Exists(sARMPRGFileName))
                {
                    UpdateDebugWindow(string.Format("File {0} does not exists!", sARMPRGFileName));
                    return false;
                }
            }

            UpdateDebugWindow("------------------------QPHONEMS_UploadNORImage------------------------\r\n");
            UpdateDebugWindow(string.Format("Dir Location: {0} \r\n\r\n Programming FlashProgrammer: {1} \r\n\r\n NORBootLoader: {2}\r\n\r\n", buildFolder, sARMPRGFileName, sMBNFileName));
            // The clock starts just before the phone call; the finally block turns the difference
            // into seconds.
            var startTime = DateTime.Now;
            try
            {
                ClearCallBackLog();
                string message = "";
                uint QMSLErrorCode = 0;

                // The sleep fields hold seconds, as in the other upload tests; the phone takes
                // milliseconds.
                phone.QPHONEMS_UploadNORImage(sARMPRGFileName, sMBNFileName, 
                        (byte)(int)SkipGoToDownload, (byte)(int)bDownloadReset,
                        iSleepTimeToDOWNLOADmode * 1000, iSleepTimeToGOcommand * 1000, ref QMSLErrorCode);
                // A zero library code means success and sets the QMSLErrorCode field to zero.
                if (QMSLErrorCode == 0)
                {
                    UpdateDebugWindow("----------------------NOR Image Upload Completed-----------------------------");
                    this.QMSLErrorCode = (int)QMSLErrorCode;
                    return true;
                }
                // On a nonzero code the error text is only logged; this path neither saves it to
                // SwDownloadErrorInfo nor records callbacks.
                this.QMSLErrorCode = (int)QMSLErrorCode;
                phone.GetLastSoftwareDownloadErrorInfo(out message);
                UpdateDebugWindow("Failed to program the device: " + message);
                
            }
            catch (Exception ex)
            {
                // Only the exception path records callbacks into sCallBackInfo in this method.
                UpdateDebugWindow("Exception: " + ex.Message);
                RecordCallBacks(out sCallBackInfo);
            }
            finally
            {
                var endTime = DateTime.Now;
                var timespan = endTime.Subtract(startTime);
                SwDownloadTestTime = timespan.TotalSeconds;
                UpdateDebugWindow("Total Test Time: " + timespan.TotalSeconds.ToString());
            }
            // Reached after a nonzero library code or an exception.
            return false;
        }

        /// <summary>
        /// Uploads an eMMC user-partition image together with a raw-program file and a patch file,
        /// passing the trusted-mode choice as a byte. The image name is always resolved if bare.
        /// The programmer, raw-program and patch names are each skipped when empty, and otherwise
        /// resolved against the build folder and checked only if they are bare names.
        /// </summary>
        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_UploadEmmcUserParitionImageWithCDT(string sARMPRGFileName, string rawProgramFileName, string patchFileName,
            string eMMCPartitionImageFileName, SelectOption bUseTrustedMode)
        {
            if (phone == null)
            {
                UpdateDebugWindow("Failed to get the phone object");
                return false;
            }
            string buildFolder = "";
            GlobalVariable.GetGlobalVariable("BINARY_IMAGE_FOLDER_PATH", out buildFolder);

            if (!Directory.Exists(buildFolder))
            {
                UpdateDebugWindow("Build directory does not exists !" + buildFolder);
                return false;
            }

            // The partition image is resolved first and has no empty-name skip, unlike the three
            // files after it.
            string dirPath = Path.GetDirectoryName(eMMCPartitionImageFileName);
            if (dirPath.Length == 0)
            {
                eMMCPartitionImageFileName = Path.Combine(buildFolder, eMMCPartitionImageFileName);

                if (!File.Exists(eMMCPartitionImageFileName))
                {
                    UpdateDebugWindow(string.Format("File {0} does not exists!", eMMCPartitionImageFileName));
                    return false;
                }
            }

            // The parameter shadows the class field, so the resolved programmer path stays local.
            if (sARMPRGFileName.Length != 0)
            {
                dirPath = Path.GetDirectoryName(sARMPRGFileName);
                if (dirPath.Length == 0)
                {
                    sARMPRGFileName = Path.Combine(buildFolder, sARMPRGFileName);

                    if (!File.Exists(sARMPRGFileName))
                    {
                        UpdateDebugWindow(string.Format("File {0} does not exists!", sARMPRGFileName));
                        return false;
                    }
                }
            }

            // An empty raw-program name is passed to the phone call empty.
            if (rawProgramFileName.Length != 0)
            {
                dirPath = Path.GetDirectoryName(rawProgramFileName);
                if (dirPath.Length == 0)
                {
                    rawProgramFileName = Path.Combine(buildFolder, rawProgramFileName);

                    if (!File.Exists(rawProgramFileName))
                    {
                        UpdateDebugWindow(string.Format("File {0} does not exists!", rawProgramFileName));
                        return false;
                    }
                }
            }

            // The patch file follows the same rule: empty names skip the check, bare names must
            // exist in the build folder.
            if(patchFileName.Length != 0)
            {
                dirPath = Path.GetDirectoryName(patchFileName);
                if (dirPath.Length == 0)
                {
                    patchFileName = Path.Combine(buildFolder, patchFileName);

                    if (!File.Exists(patchFileName))
                    {
                        UpdateDebugWindow(string.Format("File {0} does not exists!", patchFileName));
                        return false;
                    }
                }
            }

            UpdateDebugWindow("------------------------QPHONEMS_UploadEmmcUserParitionImageWithCDT------------------------\r\n");
            // This log lists the programmer, raw-program and patch files but not the partition
            // image name.
            UpdateDebugWindow(string.Format("Dir Location: {0} \r\n\r\n Programming FlashProgrammer: {1} \r\n\r\n RawProgramFile: {2}\r\n\r\n PatchProgramFile: {3}\r\n\r\n",
                            buildFolder, sARMPRGFileName, rawProgramFileName, patchFileName));

            // Timing covers the phone call and its error handling, as in the other upload tests.
            var startTime = DateTime.Now;

            try
            {
                ClearCallBackLog();
                string message = "";
                uint QMSLErrorCode = 0;

                // The sleep fields are shared with the other upload tests and hold seconds; the
                // phone takes milliseconds.
                phone.QPHONEMS_UploadEmmcUserParitionImageWithCDT(sARMPRGFileName, rawProgramFileName, patchFileName,
                                                                    eMMCPartitionImageFileName, (byte)bUseTrustedMode, 
                                                                    iSleepTimeToDOWNLOADmode * 1000, iSleepTimeToGOcommand * 1000, ref QMSLErrorCode);
                // Zero from the library is success; any other code has its text fetched and
                // logged, and the method returns false.
                if (QMSLErrorCode == 0)
                {
                    UpdateDebugWindow("----------------------eMMC User Partition with CDT Upload Completed-----------------------------");
                    this.QMSLErrorCode = (int)QMSLErrorCode;
                    return true;
                }
                this.QMSLErrorCode = (int)QMSLErrorCode;
                phone.GetLastSoftwareDownloadErrorInfo(out message);
                UpdateDebugWindow("Failed to program the device: " + message);

            }
            catch (Exception ex)
            {
                // The exception path, not a nonzero code, is where callbacks are recorded into
                // sCallBackInfo.
                UpdateDebugWindow("Exception: " + ex.Message);
                RecordCallBacks(out sCallBackInfo);
            }
            finally
            {
                var endTime = DateTime.Now;
                var timespan = endTime.Subtract(startTime);
                SwDownloadTestTime = timespan.TotalSeconds;
                UpdateDebugWindow("Total Test Time: " + timespan.TotalSeconds.ToString());
            }
            return false;
        }

        /// <summary>
        /// Passes the multi-SIM flag to the phone object. There is no null-phone check; a missing
        /// phone throws inside the try block, so the catch block logs it and the method returns
        /// false.
        /// </summary>
        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_NV_SetTargetSupportMultiSIM(bool gTargetSupportMultiSim)
        {
            SwDownloadErrCode = (int)ErrorCodes.PASS;
         
            try
            {
                UpdateDebugWindow("---------------QPHONEMS_NV_SetTargetSupportMultiSIM-------------");
                UpdateDebugWindow(string.Format("Setting Target support Multi Sim {0}", gTargetSupportMultiSim ));
                phone.NV_SetTargetSupportMultiSIM(gTargetSupportMultiSim);
                return true;
            }
            catch (Exception ex)
            {
                // SwDownloadErrCode stays PASS here; only the exception flag reports the failure.
                Verify_Error_Type(true);
                UpdateDebugWindow(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sets which subscription later NV operations on the phone object address. The index goes
        /// through unchecked, and any exception, including from a missing phone, is caught and
        /// returns false.
        /// </summary>
        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_NV_SetCurrentSubscriptionIndex( int subscriptionIndex)
        {
            SwDownloadErrCode = (int)ErrorCodes.PASS;

            try
            {
                UpdateDebugWindow("---------------QPHONEMS_NV_SetCurrentSubscriptionIndex-------------");
                UpdateDebugWindow(string.Format("Setting current subscription Index {0}", subscriptionIndex));
                phone.NV_SetCurrentSubscriptionIndex(subscriptionIndex);
                return true;
            }
            catch (Exception ex)
            {
                Verify_Error_Type(true);
                UpdateDebugWindow(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads NV items from the phone and writes them to a QCN file. The steps run in order:
        /// connect check, definition-file check, file-name decoration, definition load, a retried
        /// read from the phone, then the QCN write. Every failure goes through one catch block,
        /// which fills resultCode, codeStringVal and callBackLog.
        /// </summary>
        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_DownloadQcnFileFromPhone(string nvDefinitionFile, 
                                                        string targetFileLocation, 
                                                        bool enableDebugMessages, 
                                                        SelectOption addPortNumToFile,
                                                        SelectOption addSnToFile, 
                                                        SelectOption addDefaultSnIfSnNotAvailable,
                                                        out int resultCode, 
                                                        out string codeStringVal, 
                                                        out string callBackLog)
        {
            int nvItemCount = 0;
            // Starts at -1 so that a failure before any phone call sets it, such as a missing
            // definition file, reports -1 in resultCode.
            int errorCode = -1;
            int nvItemCountOnPhone = 0;

            resultCode = 0;
            callBackLog = "";
            codeStringVal = "";
            SwDownloadErrCode = (int)ErrorCodes.PASS;

            try
            {
                ClearCallBackLog();
                UpdateDebugWindow("Downloading QCN file : " + targetFileLocation);

                // A failed connection returns false without setting an error code. The finally
                // block still runs and disables the NV callbacks.
                if (!VerifyPhoneConnect(20, 1000))
                    return false;

                if (!File.Exists(nvDefinitionFile))
                {
                    SwDownloadErrCode = (int)ErrorCodes.QPHONEMS_DOWNLOADQCNFILEFROMPHONE_FAIL_NVDEF_FILE_NOT_FOUND;
                    // Throwing instead of returning sends this failure through the shared catch
                    // block, which fills the out parameters. The specific error code was set on
                    // the line before.
                    throw new Exception("NV Definition file lis not found!");
                }

                // The port number goes in before the first dot: "cal.qcn" on port 5 becomes
                // "cal5.qcn", and "a.b.qcn" becomes "a5.b.qcn". A name with no dot makes IndexOf
                // return -1, Insert throws, and the catch block ends the test with false.
                if (addPortNumToFile == SelectOption.Yes)
                {
                    string dir = Path.GetDirectoryName(targetFileLocation);
                    string fileName = Path.GetFileName(targetFileLocation);

                    fileName = fileName.Insert(fileName.IndexOf('.'), iPortNumber.ToString());
                    targetFileLocation = Path.Combine(dir, fileName);
                }

                // The serial goes in after any port number, because it is inserted at the first
                // dot of the already decorated name: "cal5.qcn" with SN "X9" becomes "cal5X9.qcn".
                if (addSnToFile == SelectOption.Yes)
                {
                    string dir = Path.GetDirectoryName(targetFileLocation);
                    string fileName = Path.GetFileName(targetFileLocation);
                    string SN = "";
                    
                    GlobalVariable.GetGlobalVariable("SN", out SN);

                    // With no SN and no default allowed, the name is left without a serial.
                    if (SN.Length > 0)
                    {
                        fileName = fileName.Insert(fileName.IndexOf('.'), SN);
                        targetFileLocation = Path.Combine(dir, fileName);
                    }
                    else if (addDefaultSnIfSnNotAvailable == SelectOption.Yes)
                    {
                        fileName = fileName.Insert(fileName.IndexOf('.'), "N00000000");
                        targetFileLocation = Path.Combine(dir, fileName);
                    }
                    
                }

                if (enableDebugMessages)
                {
                    // Callbacks are enabled only on request but always disabled in finally, so
                    // this test never leaves them on.
                    phone.EnableQcnNvItemCallBacks();
                }

                // The definition file tells the library which NV items to read; nvItemCount
                // reports how many it loaded.
                phone.NV_LoadNVDefinitionFile(nvDefinitionFile, ref nvItemCount, ref errorCode);

                UpdateDebugWindow(string.Format("NVDef file {0}", nvDefinitionFile));
                UpdateDebugWindow(string.Format("NvItems Loaded from definition file {0}", nvItemCount));

                // The attempt limit reuses the MAX_EMMC_USER_PARTITION_ENTRY constant. If it is
                // zero or less, the loop never runs and the method fails with the load error
                // below.
                int MAX_TRIES_NV_OPERATIONS = MAX_EMMC_USER_PARTITION_ENTRY;
                bool bloadNvItemsFromMobile = false;
                while (!bloadNvItemsFromMobile && (MAX_TRIES_NV_OPERATIONS > 0))
                {
                    // The budget drops before each attempt, so a limit of N allows exactly N
                    // reads.
                    --MAX_TRIES_NV_OPERATIONS;
                    try
                    {
                        phone.NV_LoadNVsFromMobile(ref nvItemCountOnPhone, ref errorCode);
                        bloadNvItemsFromMobile = true;
                    }
                    catch (Exception ex)
                    {
                        // Each failed read waits 500 ms, including the last one, before the loop
                        // condition ends it.
                        Thread.Sleep(500);
                        UpdateDebugWindow(ex.Message);
                        UpdateDebugWindow("Trying to LoadNvItemsFromMobile ...");
                    }                    
                }
                // Reached with the flag false only when every attempt threw.
                if(!bloadNvItemsFromMobile)
                {
                    SwDownloadErrCode = (int)ErrorCodes.QPHONEMS_DOWNLOADQCNFILEFROMPHONE_FAIL_NV_LOADNVSFROMMOBILE;
                    throw new Exception("Failed QLIB_NV_LoadNVsFromMobile");
                }
                UpdateDebugWindow(string.Format("NvItems Laoded from phone {0}", nvItemCountOnPhone));
                
                // The QCN is written to the decorated path, which may differ from the
                // targetFileLocation passed in.
                phone.NV_WriteNVsToQCN(targetFileLocation, ref errorCode);

                UpdateDebugWindow("Done downloading the qcn file: " + targetFileLocation);
                return true;
            }
            catch (Exception ex)
            {
                // resultCode takes whatever the last phone call left in errorCode, or -1 if no
                // call set it.
                resultCode = errorCode;
                codeStringVal = ex.Message;
                Verify_Error_Type(true);
                UpdateDebugWindow(ex.Message);
                RecordCallBacks(out callBackLog);
                return false;
            }
            finally
            {
                // Runs on every exit, including the early false return after a failed connection
                // check.
                phone.DisableQcnNvItemCallBacks();
            }
        }

        /// <summary>
        /// Writes NV items from a QCN file into the phone. The file name is decorated in this
        /// order: port, panel (DUT_INDEX), then serial. Only after that is the decorated file
        /// checked for existence, so the file on disk must carry every enabled part. For example,
        /// "cal.qcn" with port 3, panel 2 and SN "X9" must exist as "cal32X9.qcn".
        /// </summary>
        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_UploadQcnFileToPhone(string qcnFile, 
                                                    bool enableDebugMessages, 
                                                    SelectOption addPortNumToFile,
                                                    SelectOption addSnToFile,
                                                    SelectOption addDefaultSnIfSnNotAvailable, 
                                                    SelectOption addPanelNumber,
                                                    out int resultCode, 
                                                    out string codeStringVal, 
                                                    out string callBackLog)
        {
            int nvItemCount = 0;
            int errorCode = -1;

            resultCode = 0;
            callBackLog = "";
            codeStringVal = "";
            SwDownloadErrCode = (int)ErrorCodes.PASS;
            // Stays false for the whole method, so the catch block reports failures to
            // Verify_Error_Type as non-exceptions, unlike the download test, which passes true.
            bool bException = false;

            try
            {
                ClearCallBackLog();
                UpdateDebugWindow("------------------QPHONEMS_UploadQcnFileToPhone----------------");

                // The port text goes in before the first dot; a name with no dot throws inside
                // Insert and ends in the catch block.
                if (addPortNumToFile == SelectOption.Yes)
                {
                    string dir = Path.GetDirectoryName(qcnFile);
                    string fileName = Path.GetFileName(qcnFile);                    
                    
                    fileName = fileName.Insert(fileName.IndexOf('.'), iPortNumber.ToString());
                    qcnFile = Path.Combine(dir, fileName);

                }
                if (addPanelNumber == SelectOption.Yes)
                {
                    string dir = Path.GetDirectoryName(qcnFile);
                    string fileName = Path.GetFileName(qcnFile);
                    string panelNo = "";
                    // DUT_INDEX is read as text and inserted as is after any port number.
                    GlobalVariable.GetGlobalVariable("DUT_INDEX", out panelNo);
                    if (panelNo.Length > 0)
                    {
                       
                        // An empty DUT_INDEX leaves the name unchanged and the run goes on.
                        fileName = fileName.Insert(fileName.IndexOf('.'), panelNo.ToString());
                        qcnFile = Path.Combine(dir, fileName);
                        UpdateDebugWindow("Added the Panel (DUT_INDEX) to the file name: " + qcnFile);                        
                         
                    }
                    else
                    {
                        UpdateDebugWindow("Failed to find the the Panel (DUT_INDEX)");
                    }
                }

                // The serial or the default placeholder is inserted last, so it follows any port
                // and panel text.
                if (addSnToFile == SelectOption.Yes)
                {
                    string dir = Path.GetDirectoryName(qcnFile);
                    string fileName = Path.GetFileName(qcnFile);
                    string SN = "";

                    GlobalVariable.GetGlobalVariable("SN", out SN);

                    if (SN.Length > 0)
                    {
                        fileName = fileName.Insert(fileName.IndexOf('.'), SN);
                        qcnFile = Path.Combine(dir, fileName);
                    }
                    else if (addDefaultSnIfSnNotAvailable == SelectOption.Yes)
                    {
                        fileName = fileName.Insert(fileName.IndexOf('.'), "N00000000");
                        qcnFile = Path.Combine(dir, fileName);
                    }

                }

                // The existence check uses the fully decorated name, so a missing decorated file
                // fails here before any connection attempt.
                if (!File.Exists(qcnFile))
                {
                    SwDownloadErrCode = (int)ErrorCodes.QPHONEMS_UPLOADQCNFILETOPHONE_FAIL_QCNFILE_NOT_FOUND;
                    throw new Exception("QCN file: " + qcnFile + " Not found!");
                }
                UpdateDebugWindow("Uploading QCN file to the phone: " + qcnFile);

                // The connection is checked only after the file is found; a failed check returns
                // false without setting a code.
                if (!VerifyPhoneConnect(20, 1000))
                    return false;

                if (enableDebugMessages)
                {
                    phone.EnableQcnNvItemCallBacks();
                }
                // The QCN contents are loaded into the library first; errorCode is overwritten
                // through the out parameter.
                phone.LoadNVsFromQCN(qcnFile, ref nvItemCount, out errorCode);

                // The write to the phone is retried with the same budget and 500 ms pauses as the
                // read in the download test.
                int MAX_TRIES_NV_OPERATIONS = MAX_EMMC_USER_PARTITION_ENTRY;
                bool bNVWriteNVsToMobile = false;
                while (!bNVWriteNVsToMobile && (MAX_TRIES_NV_OPERATIONS > 0))
                {
                    --MAX_TRIES_NV_OPERATIONS;
                    try
                    {
                        phone.NV_WriteNVsToMobile(ref errorCode);
                        bNVWriteNVsToMobile = true;
                    }
                    catch (Exception ex)
                    {
                        Thread.Sleep(500);
                        UpdateDebugWindow(ex.Message);
                        UpdateDebugWindow("Trying to LoadNvItemsFromMobile...");
                    }
                }
                // The flag is false only when every write attempt threw, or when the budget
                // allowed no attempts.
                if (!bNVWriteNVsToMobile)
                {
                    SwDownloadErrCode = (int)ErrorCodes.QPHONEMS_UPLOADQCNFILETOPHONE_FAIL_NV_WRITENVSTOMOBILE;
                    throw new Exception("Failed NV_WriteNVsToMobile");
                }
                UpdateDebugWindow("Done uploading the QCN file: " + qcnFile);
                return true;
            }
            catch (Exception ex)
            {
                // resultCode reports errorCode as the last phone call left it.
                resultCode = errorCode;
                codeStringVal = ex.Message;
                Verify_Error_Type(bException);
                UpdateDebugWindow(ex.Message);
                RecordCallBacks(out callBackLog);
                return false;
            }
            finally
            {
                // Disables NV callbacks on every exit, whether or not they were enabled.
                phone.DisableQcnNvItemCallBacks();
            }
        }

        /// <summary>
        /// Asks the phone to flush its EFS to flash and wait up to SyncTimeout. Any exception
        /// returns false without an error code or Verify_Error_Type call.
        /// </summary>
        [QTMTest(Description = "Sync efs to make sure the NV files has been written to eMMC flash.")]
        public bool QPHONEMS_EfsSyncWithWait(int SyncTimeout)
        {
            SwDownloadErrCode = (int)ErrorCodes.PASS;
            UpdateDebugWindow("------------------------QPHONEMS_EfsSyncWithWait------------------------\r\n");
            try
            {
                UpdateDebugWindow("------------------------Starting Synch------------------------\r\n");
                phone.EFS_SyncWithWait(SyncTimeout);
                UpdateDebugWindow("------------------------Sync Completed------------------------\r\n");
                return true;
            }
            catch (Exception ex)
            {
                UpdateDebugWindow(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sends a six-byte SPC. An empty string sends six zero bytes, and a six-character string
        /// sends its ASCII codes. Any other length throws into the catch block, which maps every
        /// failure, including one from SendSPC, to SENDSPC_FAIL.
        /// </summary>
        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_SendDefaultSPC(string SPC)
        {
            SwDownloadErrCode = (int)ErrorCodes.PASS;
            // Six bytes is the only length sent; this zeroed array is the payload for the
            // empty-string case.
            byte[] bSPC = new byte[6];
            bool RetVal;
            UpdateDebugWindow("------------------QPHONEMS_SendDefaultSPC----------------\r\n");

            try
            {
                // An empty SPC sends byte value 0 six times, which differs from "000000"; that
                // string sends the ASCII code for '0' six times.
                if (SPC.Length == 0)
                    bSPC[0] = bSPC[1] = bSPC[2] = bSPC[3] = bSPC[4] = bSPC[5] = (byte)0;
                else if (SPC.Length == 6)
                {
                    // GetBytes returns a new six-byte array, since ASCII uses one byte per
                    // character; characters outside ASCII become '?'.
                    bSPC = System.Text.Encoding.ASCII.GetBytes(SPC);
                }
                else
                    throw new Exception("Invalid SPC Code");

                phone.SendSPC(bSPC);
                UpdateDebugWindow("Sent SPC code to the phone successfully");
                RetVal = true;
            }
            catch (Exception ex)
            {
                // The code is set before Verify_Error_Type so that call sees SENDSPC_FAIL.
                SwDownloadErrCode = (int)ErrorCodes.SENDSPC_FAIL;
                Verify_Error_Type(false);
                UpdateDebugWindow(ex.Message);
                RetVal = false;
            }
            return RetVal;
        }

        /// <summary>
        /// Backs up the phone's NV items to a QCN file with one library call; it uses no definition
        /// file and no retry loop. The port, panel and serial decoration works as in the QCN
        /// restore test. SwDownloadErrCode is not reset at the start and is set only when the
        /// connection check fails.
        /// </summary>
        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_BackupNVFromMobileToQCN(string targetFileLocation, bool enableDebugMessages, 
                                                    SelectOption addPortNumToFile, SelectOption addSnToFile,
                                                    SelectOption addDefaultSnIfSnNotAvailable, 
                                                    SelectOption addPanelNumber,
                                                    out int resultCode, out string codeStringVal, out string callBackLog)
        {
            int errorCode = -1;

            resultCode = 0;
            callBackLog = "";
            codeStringVal = "";

            try
            {
                ClearCallBackLog();
                UpdateDebugWindow("Downloading QCN file : " + targetFileLocation);

                // Unlike the other QCN tests, a failed connection sets a specific code and reports
                // to Verify_Error_Type before returning.
                if (!VerifyPhoneConnect(20, 1000))
                {
                    SwDownloadErrCode = (int)ErrorCodes.QPHONEMS_BACKUPNVFROMMOBILETOQCN_FAIL_CONNECT;
                    Verify_Error_Type(true);
                    return false;
                }

                // The port number goes in first, then the panel number, as in the restore, so with
                // port 3 and panel 2 both use "cal32.qcn". Keep the two orders matched.
                if (addPortNumToFile == SelectOption.Yes)
                {
                    string dir = Path.GetDirectoryName(targetFileLocation);
                    string fileName = Path.GetFileName(targetFileLocation);

                    fileName = fileName.Insert(fileName.IndexOf('.'), iPortNumber.ToString());
                    targetFileLocation = Path.Combine(dir, fileName);
                }

                if (addPanelNumber == SelectOption.Yes)
                {
                    string dir = Path.GetDirectoryName(targetFileLocation);
                    string fileName = Path.GetFileName(targetFileLocation);
                    string panelNo = "";
                    GlobalVariable.GetGlobalVariable("DUT_INDEX", out panelNo);
                    if (panelNo.Length > 0)
                    {
                        fileName = fileName.Insert(fileName.IndexOf('.'), panelNo.ToString());
                        targetFileLocation = Path.Combine(dir, fileName);
                        UpdateDebugWindow("Added the Panel (DUT_INDEX) to the file name: " + targetFileLocation);
                    }
                    else
                    {
                        UpdateDebugWindow("Failed to find the the Panel (DUT_INDEX)");
                    }
                }

                // The serial is inserted last, after any port and panel text, at the first dot.
                if (addSnToFile == SelectOption.Yes)
                {
                    string dir = Path.GetDirectoryName(targetFileLocation);
                    string fileName = Path.GetFileName(targetFileLocation);
                    string SN = "";

                    GlobalVariable.GetGlobalVariable("SN", out SN);

                    if (SN.Length > 0)
                    {
                        fileName = fileName.Insert(fileName.IndexOf('.'), SN);
                        targetFileLocation = Path.Combine(dir, fileName);
                    }
                    else if (addDefaultSnIfSnNotAvailable == SelectOption.Yes)
                    {
                        fileName = fileName.Insert(fileName.IndexOf('.'), "N00000000");
                        targetFileLocation = Path.Combine(dir, fileName);
                    }

                }

                // Callbacks are turned on only on request; the finally block turns them off in all
                // cases.
                if (enableDebugMessages)
                {
                    phone.EnableQcnNvItemCallBacks();
                }

                // errorCode is updated by reference and becomes resultCode if this call throws.
                phone.BackupNVFromMobileToQCN(targetFileLocation, ref errorCode);
                UpdateDebugWindow("Done downloading the qcn file: " + targetFileLocation);
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions here leave SwDownloadErrCode and Verify_Error_Type untouched; the
                // details go out only through the out parameters and the log.
                resultCode = errorCode;
                codeStringVal = ex.Message;
                UpdateDebugWindow(ex.Message);
                RecordCallBacks(out callBackLog);
                return false;
            }
            finally
            {
                phone.DisableQcnNvItemCallBacks();
            }
        }

        /// <summary>
        /// This will check if the  phone is int eDload mode or not For eDload download, it is required to make sure the 
        /// device is in eDload mode.
        /// </summary>
        /// <param name="timeOutMilliSecs"></param>
        /// <param name="iMode">returns the current mode of the phone. if phone is in eDload mode then it will return "In e Download Mode",
        /// otherwise, it will return "Not in e Download Mode"</param>
        /// <returns></returns>
        [QTMTest(Description = "Checks the state of the device.")]
        public bool CheckDeviceStatus(int timeOutMilliSecs, out string iMode)
        {
            // Starts at PASS; a device that is simply not in the mode leaves it at PASS and
            // returns false.
            SwDownloadErrCode = (int)ErrorCodes.PASS;
            iMode = "";
            UpdateDebugWindow("----------------CheckDeviceStatus------------------");
            try
            {
                // The inner bare catch takes every exception from the status call, including one
                // from a missing phone, and reports it as not in the mode. Only exceptions raised
                // inside that inner handler reach the outer catch and set CHECKDEVICESTATUS_FAIL.
                try
                {
                    //throw an exception if not in eDload mode.
                    this.phone.CheckPhoneStatus(timeOutMilliSecs);
                    iMode = "In e Download Mode";
                    UpdateDebugWindow(iMode);
                    return true;
                }
                catch
                {
                    iMode = "Not in e Download Mode";
                    UpdateDebugWindow(iMode);
                    return false;
                }
            }
            catch (Exception ex)
            {
                SwDownloadErrCode = (int)ErrorCodes.CHECKDEVICESTATUS_FAIL;
                Verify_Error_Type(false);
                UpdateDebugWindow(ex.Message);
                return false;
            }
        }
    }
}
