/*
 * Wraps the phone library's Firehose download calls as test steps, each logging a banner to the
 * debug window and returning true or false instead of throwing. Most steps that take file names
 * first read the BINARY_IMAGE_FOLDER_PATH global variable and resolve any bare file name against
 * that folder before handing full paths to the shared phone object. The metabuild step turns a
 * content XML into the fixed-size file list the phone call expects. The empty-pattern step builds
 * or reuses a cached pattern file under rawprogram_mutex, checks its size and bytes, and releases
 * the mutex before the upload starts. The remaining steps pass their setting straight to one phone
 * call.
 */
namespace SwDownload
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Threading;
    using QC.QMSLPhone;
    using QC.QTMDotNetKernelInterface;
    using System.IO;
    using System.Management;

    public partial class SwDownloadTest
    {
        /// <summary>
        /// Programs up to ten rawprogram/patch file pairs in a single phone call and reports the
        /// image size and throughput that call writes back. Empty names are skipped by the checks
        /// and passed on unchanged. NumberOfFiles reaches the phone call without any check against
        /// the names given. Any exception, whether from path handling or from the phone call, is
        /// logged and turns into false.
        /// </summary>
        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_UploadEmmcImages_FireHose(
            string rawprogramfile1, string patchfile1,
            string rawprogramfile2, string patchfile2,
            string rawprogramfile3, string patchfile3,
            string rawprogramfile4, string patchfile4,
            string rawprogramfile5, string patchfile5,
            string rawprogramfile6, string patchfile6,
            string rawprogramfile7, string patchfile7,
            string rawprogramfile8, string patchfile8,
            string rawprogramfile9, string patchfile9,
            string rawprogramfile10, string patchfile10,
            int NumberOfFiles,
            out float imageSizeInMB, out float throughput)
        {
            // Both outputs are zeroed first, so every early return reports 0 for size and
            // throughput.
            imageSizeInMB = 0;
            throughput = 0;

            UpdateDebugWindow("------------------------QPHONEMS_UploadEmmcImages_FireHose------------------------\r\n");
            try
            {
                string qualifiedOutputPath = "";
                // This folder is used only to resolve bare file names; a name that already has a
                // directory part is used as given.
                GlobalVariable.GetGlobalVariable("BINARY_IMAGE_FOLDER_PATH", out qualifiedOutputPath);
                if (!Directory.Exists(qualifiedOutputPath))
                {
                    UpdateDebugWindow("Build directory does not exists !" + qualifiedOutputPath);
                    return false;
                }

                // Each of the twenty blocks below follows one rule. A name with no directory part,
                // such as "rawprogram0.xml", is joined to the build folder and must exist, or the
                // step fails before any download starts. A name that already has a directory part
                // is not checked for existence here. dirName is reused by every block.
                string dirName = "";
                if (rawprogramfile1.Length > 0)
                {
                    dirName = Path.GetDirectoryName(rawprogramfile1);
                    if (dirName.Length == 0)
                    {
                        rawprogramfile1 = Path.Combine(qualifiedOutputPath, rawprogramfile1);
                        if (!File.Exists(rawprogramfile1))
                        {
                            UpdateDebugWindow(String.Format("File {0} does not exist!", rawprogramfile1));
                            return false;
                        }
                    }
                }
                if (patchfile1.Length > 0)
                {
                    dirName = Path.GetDirectoryName(patchfile1);
                    if (dirName.Length == 0)
                    {
                        patchfile1 = Path.Combine(qualifiedOutputPath, patchfile1);
                        if (!File.Exists(patchfile1))
                        {
                            UpdateDebugWindow(String.Format("File {0} does not exist!", patchfile1));
                            return false;
                        }
                    }
                }
                if (rawprogramfile2.Length > 0)
                {
                    dirName = Path.GetDirectoryName(rawprogramfile2);
                    if (dirName.Length == 0)
                    {
                        rawprogramfile2 = Path.Combine(qualifiedOutputPath, rawprogramfile2);
                        if (!File.Exists(rawprogramfile2))
                        {
                            UpdateDebugWindow(String.Format("File {0} does not exist!", rawprogramfile2));
                            return false;
                        }
                    }
                }
                if (patchfile2.Length > 0)
                {
                    dirName = Path.GetDirectoryName(patchfile2);
                    if (dirName.Length == 0)
                    {
                        patchfile2 = Path.Combine(qualifiedOutputPath, patchfile2);
                        if (!File.Exists(patchfile2))
                        {
                            UpdateDebugWindow(String.Format("File {0} does not exist!", patchfile2));
                            return false;
                        }
                    }
                }
                if (rawprogramfile3.Length > 0)
                {
                    dirName = Path.GetDirectoryName(rawprogramfile3);
                    if (dirName.Length == 0)
                    {
                        rawprogramfile3 = Path.Combine(qualifiedOutputPath, rawprogramfile3);
                        if (!File.Exists(rawprogramfile3))
                        {
                            UpdateDebugWindow(String.Format("File {0} does not exist!", rawprogramfile3));
                            return false;
                        }
                    }
                }
                if (patchfile3.Length > 0)
                {
                    dirName = Path.GetDirectoryName(patchfile3);
                    if (dirName.Length == 0)
                    {
                        patchfile3 = Path.Combine(qualifiedOutputPath, patchfile3);
                        if (!File.Exists(patchfile3))
                        {
                            UpdateDebugWindow(String.Format("File {0} does not exist!", patchfile3));
                            return false;
                        }
                    }
                }
                if (rawprogramfile4.Length > 0)
                {
                    dirName = Path.GetDirectoryName(rawprogramfile4);
                    if (dirName.Length == 0)
                    {
                        rawprogramfile4 = Path.Combine(qualifiedOutputPath, rawprogramfile4);
                        if (!File.Exists(rawprogramfile4))
                        {
                            UpdateDebugWindow(String.Format("File {0} does not exist!", rawprogramfile4));
                            return false;
                        }
                    }
                }
                if (patchfile4.Length > 0)
                {
                    dirName = Path.GetDirectoryName(patchfile4);
                    if (dirName.Length == 0)
                    {
                        patchfile4 = Path.Combine(qualifiedOutputPath, patchfile4);
                        if (!File.Exists(patchfile4))
                        {
                            UpdateDebugWindow(String.Format("File {0} does not exist!", patchfile4));
                            return false;
                        }
                    }
                }
                if (rawprogramfile5.Length > 0)
                {
                    dirName = Path.GetDirectoryName(rawprogramfile5);
                    if (dirName.Length == 0)
                    {
                        rawprogramfile5 = Path.Combine(qualifiedOutputPath, rawprogramfile5);
                        if (!File.Exists(rawprogramfile5))
                        {
                            UpdateDebugWindow(String.Format("File {0} does not exist!", rawprogramfile5));
                            return false;
                        }
                    }
                }
                if (patchfile5.Length > 0)
                {
                    dirName = Path.GetDirectoryName(patchfile5);
                    if (dirName.Length == 0)
                    {
                        patchfile5 = Path.Combine(qualifiedOutputPath, patchfile5);
                        if (!File.Exists(patchfile5))
                        {
                            UpdateDebugWindow(String.Format("File {0} does not exist!", patchfile5));
                            return false;
                        }
                    }
                }
                if (rawprogramfile6.Length > 0)
                {
                    dirName = Path.GetDirectoryName(rawprogramfile6);
                    if (dirName.Length == 0)
                    {
                        rawprogramfile6 = Path.Combine(qualifiedOutputPath, rawprogramfile6);
                        if (!File.Exists(rawprogramfile6))
                        {
                            UpdateDebugWindow(String.Format("File {0} does not exist!", rawprogramfile6));
                            return false;
                        }
                    }
                }
                if (patchfile6.Length > 0)
                {
                    dirName = Path.GetDirectoryName(patchfile6);
                    if (dirName.Length == 0)
                    {
                        patchfile6 = Path.Combine(qualifiedOutputPath, patchfile6);
                        if (!File.Exists(patchfile6))
                        {
                            UpdateDebugWindow(String.Format("File {0} does not exist!", patchfile6));
                            return false;
                        }
                    }
                }
                if (rawprogramfile7.Length > 0)
                {
                    dirName = Path.GetDirectoryName(rawprogramfile7);
                    if (dirName.Length == 0)
                    {
                        rawprogramfile7 = Path.Combine(qualifiedOutputPath, rawprogramfile7);
                        if (!File.Exists(rawprogramfile7))
                        {
                            UpdateDebugWindow(String.Format("File {0} does not exist!", rawprogramfile7));
                            return false;
                        }
                    }
                }
                if (patchfile7.Length > 0)
                {
                    dirName = Path.GetDirectoryName(patchfile7);
                    if (dirName.Length == 0)
                    {
                        patchfile7 = Path.Combine(qualifiedOutputPath, patchfile7);
                        if (!File.Exists(patchfile7))
                        {
                            UpdateDebugWindow(String.Format("File {0} does not exist!", patchfile7));
                            return false;
                        }
                    }
                }
                if (rawprogramfile8.Length > 0)
                {
                    dirName = Path.GetDirectoryName(rawprogramfile8);
                    if (dirName.Length == 0)
                    {
                        rawprogramfile8 = Path.Combine(qualifiedOutputPath, rawprogramfile8);
                        if (!File.Exists(rawprogramfile8))
                        {
                            UpdateDebugWindow(String.Format("File {0} does not exist!", rawprogramfile8));
                            return false;
                        }
                    }
                }
                if (patchfile8.Length > 0)
                {
                    dirName = Path.GetDirectoryName(patchfile8);
                    if (dirName.Length == 0)
                    {
                        patchfile8 = Path.Combine(qualifiedOutputPath, patchfile8);
                        if (!File.Exists(patchfile8))
                        {
                            UpdateDebugWindow(String.Format("File {0} does not exist!", patchfile8));
                            return false;
                        }
                    }
                }
                if (rawprogramfile9.Length > 0)
                {
                    dirName = Path.GetDirectoryName(rawprogramfile9);
                    if (dirName.Length == 0)
                    {
                        rawprogramfile9 = Path.Combine(qualifiedOutputPath, rawprogramfile9);
                        if (!File.Exists(rawprogramfile9))
                        {
                            UpdateDebugWindow(String.Format("File {0} does not exist!", rawprogramfile9));
                            return false;
                        }
                    }
                }
                if (patchfile9.Length > 0)
                {
                    dirName = Path.GetDirectoryName(patchfile9);
                    if (dirName.Length == 0)
                    {
                        patchfile9 = Path.Combine(qualifiedOutputPath, patchfile9);
                        if (!File.Exists(patchfile9))
                        {
                            UpdateDebugWindow(String.Format("File {0} does not exist!", patchfile9));
                            return false;
                        }
                    }
                }
                if (rawprogramfile10.Length > 0)
                {
                    dirName = Path.GetDirectoryName(rawprogramfile10);
                    if (dirName.Length == 0)
                    {
                        rawprogramfile10 = Path.Combine(qualifiedOutputPath, rawprogramfile10);
                        if (!File.Exists(rawprogramfile10))
                        {
                            UpdateDebugWindow(String.Format("File {0} does not exist!", rawprogramfile10));
                            return false;
                        }
                    }
                }
                if (patchfile10.Length > 0)
                {
                    dirName = Path.GetDirectoryName(patchfile10);
                    if (dirName.Length == 0)
                    {
                        patchfile10 = Path.Combine(qualifiedOutputPath, patchfile10);
                        if (!File.Exists(patchfile10))
                        {
                            UpdateDebugWindow(String.Format("File {0} does not exist!", patchfile10));
                            return false;
                        }
                    }
                }
                // The argument order pairs each rawprogram file with its patch file. The ref
                // arguments start at 0 and receive the values logged below.
                phone.QPHONEMS_UploadEmmcImages_FireHose(
                    rawprogramfile1, patchfile1,
                    rawprogramfile2, patchfile2,
                    rawprogramfile3, patchfile3,
                    rawprogramfile4, patchfile4,
                    rawprogramfile5, patchfile5,
                    rawprogramfile6, patchfile6,
                    rawprogramfile7, patchfile7,
                    rawprogramfile8, patchfile8,
                    rawprogramfile9, patchfile9,
                    rawprogramfile10, patchfile10,
                    ref imageSizeInMB, ref throughput,
                    NumberOfFiles);
                // These lines run only when the phone call returns without throwing, so the
                // success message means the call completed.
                UpdateDebugWindow("\r\n imageSizeInMB = " + imageSizeInMB);
                UpdateDebugWindow("\r\n throughput = " + throughput);
                UpdateDebugWindow("\r\n Files programmed successfully into the device in Firehose");
                return true;
            }
            catch (Exception ex)
            {
                UpdateDebugWindow(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Parses a metabuild content XML to find the rawprogram file, the patch file and the
        /// folders to search, then programs them through one phone call. Each failure is raised as
        /// an exception and caught below, so this step returns false only by that route.
        /// </summary>
        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_UploadEmmcMetaBuildContent_FireHose(
            string contentXML,
            out float imageSizeInMB, out float throughput)
        {
            imageSizeInMB = 0;
            throughput = 0;

            UpdateDebugWindow("------------------------QPHONEMS_UploadEmmcMetaBuildContent_FireHose------------------------\r\n");
            try
            {
                string qualifiedOutputPath = "";
                GlobalVariable.GetGlobalVariable("BINARY_IMAGE_FOLDER_PATH", out qualifiedOutputPath);
                if (!Directory.Exists(qualifiedOutputPath))
                {
                    // Unlike the ten-file step, a missing folder is thrown as an exception, and
                    // the catch block logs its message.
                    throw new Exception("Build directory does not exists !" + qualifiedOutputPath);
                }

                string dirName = Path.GetDirectoryName(contentXML);
                if (dirName.Length == 0)
                {
                    // A bare name is resolved against the build folder. For example,
                    // "contents.xml" becomes that folder joined with "contents.xml".
                    contentXML = Path.Combine(qualifiedOutputPath, contentXML);
                    if (!File.Exists(contentXML))
                    {
                        throw new Exception(String.Format("File {0} does not exist!", contentXML));
                    }
                }

                // This check also covers a path that already had a directory part, which the block
                // above does not test.
                if (!File.Exists(contentXML))
                {
                    throw new Exception("Failed to find the file "+contentXML);
                }
                MetaBuildParser.MetaBuildParser metaBuild = new MetaBuildParser.MetaBuildParser();
                // Parser events go to the same handler name as the download events, so parser
                // progress shows up with the download output.
                metaBuild.OnMetaBuildParserEvent += new MetaBuildParser.MetaBuildParserEventHandler(phone_OnSwDownloadEvent);

                List<string> searchFilepath;
                ulong itemNumber;
                string rawProgramFilename;
                string patchFilename;
                searchFilepath = new List<string>();
                // The content file must be loaded before CreateSearchPathListForDownload runs,
                // because that call fills all four ref values from it.
                metaBuild.LoadContentFile(contentXML);
                itemNumber = 0;
                rawProgramFilename = "";
                patchFilename = "";
                metaBuild.CreateSearchPathListForDownload(
                    ref rawProgramFilename,
                    ref patchFilename,
                    ref searchFilepath,
                    ref itemNumber);

                // This check must come before the loop below, which writes one array slot per
                // path. More paths than MAX_META_BUILD_SEARCH_FILE_ENTRY would run past the end of
                // the array.
                if (searchFilepath.Count > MAX_META_BUILD_SEARCH_FILE_ENTRY)
                {
                    throw new Exception("Too many files in content.xml, maximum file supported is "+MAX_META_BUILD_SEARCH_FILE_ENTRY.ToString());
                }
                // The arrays are sized to their fixed maximums. The separate count fields tell the
                // phone call how many entries are in use.
                Phone.SWDL_eMMC_MetaBuild_ContentFileList contentFileList = new Phone.SWDL_eMMC_MetaBuild_ContentFileList();
                contentFileList.pSearchFileList.swdl_searchfileentry = new Phone.SWDL_eMMC_MetaBuild_SearchFileEntry[MAX_META_BUILD_SEARCH_FILE_ENTRY];
                contentFileList.pUserPartitionFileList.swdl_eMMC_userpartitionentry = new Phone.SWDL_eMMC_UserPartitionEntry[MAX_EMMC_USER_PARTITION_ENTRY];
                // Only one user-partition entry is filled, with the rawprogram and patch names
                // from the parser.
                contentFileList.pUserPartitionFileList.iNumOfPartitionEntry = 1;
                contentFileList.pUserPartitionFileList.swdl_eMMC_userpartitionentry[0].sRawProgramFileName = rawProgramFilename;
                contentFileList.pUserPartitionFileList.swdl_eMMC_userpartitionentry[0].sPatchFileName = patchFilename;
                int count;


                // Every search slot starts as an empty string, so unused slots hold "" rather than
                // null when the structure is passed on.
                for (count = 0;count < MAX_META_BUILD_SEARCH_FILE_ENTRY; count++)
                {
                    contentFileList.pSearchFileList.swdl_searchfileentry[count].sSearchFileName = "";
                }
  
                count = 0;
                // Paths are copied in list order. The first path longer than 256 characters aborts
                // the step before the phone call is made.
                foreach (var s in searchFilepath)
                {
                    if (s.Length > 256)
                    {
                        throw new Exception("File name is too long: " + s);
                    }
                    contentFileList.pSearchFileList.swdl_searchfileentry[count].sSearchFileName = s;
                    count++;
                }
                // After the loop, count equals the number of paths copied.
                contentFileList.pSearchFileList.iNumOfSearchFileEntry = count;
                phone.QPHONEMS_UploadEmmcMetaBuildContent_FireHose(
                    contentFileList,
                    ref imageSizeInMB, ref throughput);
            }
            catch (Exception ex)
            {
                UpdateDebugWindow(ex.Message);
                return false;
            }
            // Reached only when no exception was thrown, so true means the phone call returned
            // normally.
            return true;
        }

        /// <summary>
        /// Resolves the digest table to sign and an optional chained digest table against the build
        /// folder, then passes both to the phone's VIP call with the maximum table size.
        /// </summary>
        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_EnableVIP(uint maxDigestTableSize, string digestTableToSign, string chainedDigestTable)
        {
            UpdateDebugWindow("------------------------QPHONEMS_EnableVIP------------------------\r\n");
            try
            {
                string qualifiedOutputPath = "";
                GlobalVariable.GetGlobalVariable("BINARY_IMAGE_FOLDER_PATH", out qualifiedOutputPath);
                if (!Directory.Exists(qualifiedOutputPath))
                {
                    throw new Exception("Build directory does not exists !" + qualifiedOutputPath);
                }
                // A bare name is joined to the build folder. The existence check below applies to
                // both bare and full paths.
                string dirName = Path.GetDirectoryName(digestTableToSign);
                if (dirName.Length == 0)
                {
                    digestTableToSign = Path.Combine(qualifiedOutputPath, digestTableToSign);
                }
                if (!File.Exists(digestTableToSign))
                {
                    throw new Exception("Failed to find the file: "+digestTableToSign);
                }
                // An empty chained table name skips path resolution and is passed to the phone
                // call as an empty string.
                if (chainedDigestTable.Length == 0)
                {
                    UpdateDebugWindow("Chained Digest Table is not required");
                }
                else
                {
                    dirName = Path.GetDirectoryName(chainedDigestTable);
                    if (dirName.Length == 0)
                    {
                        chainedDigestTable = Path.Combine(qualifiedOutputPath, chainedDigestTable);
                    }
                    // A chained table that cannot be found is only logged. The step still goes on
                    // to the phone call with that path.
                    if (!File.Exists(chainedDigestTable))
                    {
                        UpdateDebugWindow("Failed to find the file: " + chainedDigestTable);
                    }
                }
                phone.QPHONEMS_EnableVIP_FireHose(maxDigestTableSize, digestTableToSign, chainedDigestTable);
                return true;
            }
            catch (Exception excpt)
            {
                UpdateDebugWindow(excpt.Message);
                return false;
            }
        }


        /// <summary>
        /// Resolves the digest table and chained digest table names against the build folder,
        /// checks the directories found from those paths, and passes the resolved names to the
        /// phone's dry-run call.
        /// </summary>
        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_EnableDryRun(uint maxDigestTableSize, string digestTableToSign, string chainedDigestTable)
        {
            UpdateDebugWindow("------------------------QPHONEMS_EnableDryRun------------------------\r\n");
            try
            {
                string qualifiedOutputPath = "";
                GlobalVariable.GetGlobalVariable("BINARY_IMAGE_FOLDER_PATH", out qualifiedOutputPath);
                if (!Directory.Exists(qualifiedOutputPath))
                {
                    throw new Exception("Build directory does not exists !" + qualifiedOutputPath);
                }
                // This step checks the directory of each path, not the file itself. A file that
                // does not exist yet passes as long as its folder exists.
                string dirName = Path.GetDirectoryName(digestTableToSign);
                if (dirName.Length == 0)
                {
                    digestTableToSign = Path.Combine(qualifiedOutputPath, digestTableToSign);
                    dirName = Path.GetDirectoryName(digestTableToSign);
                }
                // When the name was bare, dirName was recomputed from the joined path, so this
                // checks the build folder itself.
                if (!Directory.Exists(dirName))
                {
                    throw new Exception("Failed to find the directory: " + dirName);
                }

                dirName = Path.GetDirectoryName(chainedDigestTable);
                if (dirName.Length == 0)
                {
                    chainedDigestTable = Path.Combine(qualifiedOutputPath, chainedDigestTable);
                    dirName = Path.GetDirectoryName(digestTableToSign);
                }
                if (!Directory.Exists(dirName))
                {
                    throw new Exception("Failed to find the directory: " + dirName);
                }
                phone.QPHONEMS_EnableDryRun_FireHose(maxDigestTableSize, digestTableToSign, chainedDigestTable);
                return true;
            }
            catch (Exception excpt)
            {
                UpdateDebugWindow(excpt.Message);
                return false;
            }
        }


        /// <summary>
        /// Maps a boolean onto the phone's read-data validation setting: true sends 1 and false
        /// sends 0.
        /// </summary>
        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_EnableReadDataValidation_Firehose(Boolean enabled)
        {
            UpdateDebugWindow("------------------------QPHONEMS_EnableReadDataValidation_Firehose------------------------\r\n");
            try
            {
                UpdateDebugWindow("\r\nenabled = " + enabled);
                if (enabled)
                {
                    phone.QPHONEMS_EnableReadDataValidation_FireHose(1);
                }
                else
                {
                    phone.QPHONEMS_EnableReadDataValidation_FireHose(0);
                }
                UpdateDebugWindow("\r\n Read data validation in Firehose set successfully");
                return true;
            }
            catch (Exception excpt)
            {
                UpdateDebugWindow(excpt.Message);
                return false;
            }
        }

        /// <summary>
        /// Uses the same phone call as the other validation steps, but true sends 4 and false sends
        /// 0.
        /// </summary>
        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_EnableReadDataWithSHA256Validation_Firehose(Boolean enabled)
        {
            UpdateDebugWindow("------------------------QPHONEMS_EnableReadDataWithSHA256Validation_Firehose------------------------\r\n");
            try
            {
                UpdateDebugWindow("\r\nenabled = " + enabled);
                if (enabled)
                {
                    phone.QPHONEMS_EnableReadDataValidation_FireHose(4);
                }
                else
                {
                    phone.QPHONEMS_EnableReadDataValidation_FireHose(0);
                }
                UpdateDebugWindow("\r\n Read data validation in Firehose set successfully");
                return true;
            }
            catch (Exception excpt)
            {
                UpdateDebugWindow(excpt.Message);
                return false;
            }
        }

        /// <summary>
        /// Uses the same phone call as the other validation steps, but true sends 3 and false sends
        /// 0.
        /// </summary>
        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_EnableReadSHA256Validation_Firehose(Boolean enabled)
        {
            UpdateDebugWindow("------------------------QPHONEMS_EnableReadSHA256Validation_Firehose------------------------\r\n");
            try
            {
                UpdateDebugWindow("\r\nenabled = " + enabled);
                if (enabled)
                {
                    phone.QPHONEMS_EnableReadDataValidation_FireHose(3);
                }
                else
                {
                    phone.QPHONEMS_EnableReadDataValidation_FireHose(0);
                }
                UpdateDebugWindow("\r\n Read data validation in Firehose set successfully");
                return true;
            }
            catch (Exception excpt)
            {
                UpdateDebugWindow(excpt.Message);
                return false;
            }
        }

        /// <summary>
        /// Passes any byte straight to the same validation call the boolean steps use, so other
        /// values can be set from this step.
        /// </summary>
        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_SetReadbackMode_Firehose(byte mode)
        {
            UpdateDebugWindow("------------------------QPHONEMS_SetReadbackMode_Firehose------------------------\r\n");
            try
            {
                UpdateDebugWindow("\r\nread back mode = " + mode);
                phone.QPHONEMS_EnableReadDataValidation_FireHose(mode);
                UpdateDebugWindow("\r\n Read data validation in Firehose set successfully");
                return true;
            }
            catch (Exception excpt)
            {
                UpdateDebugWindow(excpt.Message);
                return false;
            }
        }

        /// <summary>
        /// Turns Firehose binary logging to a file on or off through the phone object. The flag is
        /// passed through unchanged.
        /// </summary>
        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_EnableDataLogToFile_Firehose(Boolean enabled)
        {
            UpdateDebugWindow("------------------------QPHONEMS_EnableDataLogToFile_Firehose------------------------\r\n");
            try
            {
                UpdateDebugWindow("\r\nenabled = " + enabled);
                phone.QPHONEMS_EnableDataLogToFile_FireHose(enabled);
                UpdateDebugWindow("\r\n Binary log to file option in Firehose set successfully");
                return true;
            }
            catch (Exception excpt)
            {
                UpdateDebugWindow(excpt.Message);
                return false;
            }
        }


        /// <summary>
        /// Sets the delay in milliseconds between Firehose writes. The value is logged and passed
        /// through unchanged.
        /// </summary>
        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_SetSendDataDelay_Firehose(int timeinMilliSeconds)
        {
            UpdateDebugWindow("------------------------QPHONEMS_SetSendDataDelay_Firehose------------------------\r\n");
            try
            {
                UpdateDebugWindow("\r\ntimeinMilliSeconds = " + timeinMilliSeconds);
                phone.QPHONEMS_SetSendDataDelay_FireHose(timeinMilliSeconds);
                UpdateDebugWindow("\r\n Delay between the writes in Firehose set successfully");
                return true;
            }
            catch (Exception excpt)
            {
                UpdateDebugWindow(excpt.Message);
                return false;
            }
        }


        /// <summary>
        /// Passes the action string and the delay, cast to uint, to the phone's delayed power call.
        /// This step logs nothing on success.
        /// </summary>
        [QTMParameter(ArgumentName = "DelayInSeconds", DefaultValue = "0", Description = "Postpone the reset or off by several seconds")]
        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_FireHose_Reset(string Action, int DelayInSeconds)
        {
            UpdateDebugWindow("------------------------QPHONEMS_FireHose_Reset------------------------\r\n");
            try
            {
                phone.QPHONEMS_FireHosePower_WithDelay(Action, (uint)DelayInSeconds);

                return true;
            }
            catch (Exception excpt)
            {
                UpdateDebugWindow(excpt.Message);
                return false;
            }
        }

        /// <summary>
        /// Sends a Firehose erase for the given drive number string, with the timeout cast to uint.
        /// Returns false only if the phone call throws.
        /// </summary>
        [QTMParameter(ArgumentName = "DriveNumber", DefaultValue = "0", Description = "This erase feature is only available on the USER partition, which is physical partition number 0.")]
        [QTMParameter(ArgumentName = "Timeout", DefaultValue = "8000", Description = "Time out for the erase command response")]
        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_FireHose_Erase(string DriveNumber, int Timeout)
        {
            UpdateDebugWindow("------------------------QPHONEMS_FireHose_Erase------------------------\r\n");
            try
            {
                phone.QPHONEMS_FireHoseErase(DriveNumber, (uint)Timeout);
                return true;
            }
            catch (Exception excpt)
            {
                UpdateDebugWindow(excpt.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes an all-zero or all-ones pattern over a range of sectors by uploading a pattern
        /// file from the build folder. The file is cached by name and rebuilt only when it is
        /// missing. It is always checked for size and content before upload. Outputs are zeroed
        /// first, as in the other upload steps.
        /// </summary>
        [QTMParameter(ArgumentName = "physicalPartitionNumber", DefaultValue = "0", Description = "the physical partition number of emmc")]
        [QTMParameter(ArgumentName = "sectorSizeInBytes", DefaultValue = "512", Description = "sector size in bytes")]
        [QTMTest(Description = "Test expects a non QPST connection.")]
        [QTMParameter(ArgumentName = "patten", DefaultValue = "EMPTY_PATTEN.EMPTY_PATTEN_ALL_0", Description = "empty patten, specify zero out or one out")]
        [QTMParameter(ArgumentName = "startSector", DefaultValue = "0", Description = "start sector index, can be a positive number or NUM_DISK_SECTORS-n")]
        [QTMParameter(ArgumentName = "numPartitionSectors", DefaultValue = "256", Description = "empty sector number")]
        public bool QPHONEMS_FireHose_Empty(
            EMPTY_PATTEN patten,
            UInt32 physicalPartitionNumber,
            string startSector,
            UInt32 numPartitionSectors,
            UInt32 sectorSizeInBytes,
            out float imageSizeInMB, out float throughput)
        {
            imageSizeInMB = 0;
            throughput = 0;

            UpdateDebugWindow("------------------------QPHONEMS_FireHose_Empty------------------------\r\n");
            // Records whether this call holds rawprogram_mutex, so the finally block releases it
            // only when this call still owns it.
            bool mutexIsClaimed = false;
            try
            {
                string qualifiedOutputPath = "";
                GlobalVariable.GetGlobalVariable("BINARY_IMAGE_FOLDER_PATH", out qualifiedOutputPath);
                if (!Directory.Exists(qualifiedOutputPath))
                {
                    throw new Exception("Image directory does not exists !" + qualifiedOutputPath);
                }

                string imageFile;
                if (patten == EMPTY_PATTEN.EMPTY_PATTEN_ALL_0)
                {
                    // The cache name encodes pattern, start sector, sector count and sector size.
                    // For example, "0", 256 and 512 give "Zero_Out_0_256_512.bin". A request with
                    // the same values reuses that file.
                    imageFile = Path.Combine(qualifiedOutputPath, "Zero_Out_" + startSector + "_" + numPartitionSectors.ToString() + "_" + sectorSizeInBytes.ToString() + ".bin");
                }
                else
                {
                    imageFile = Path.Combine(qualifiedOutputPath, "One_Out_" + startSector + "_" + numPartitionSectors.ToString() + "_" + sectorSizeInBytes.ToString() + ".bin");
                }
                // The mutex is held while the shared file is created and checked, so no other call
                // on the mutex can read a half-written file or write the same file at the same
                // time.
                rawprogram_mutex.WaitOne();
                mutexIsClaimed = true;
                if (!File.Exists(imageFile))
                {
                    UpdateDebugWindow("The empty section file does not exists, create it");
                    // The file is written one sector-sized buffer at a time. 256 sectors of 512
                    // bytes produce a 131072-byte file.
                    using (FileStream outFile = File.OpenWrite(imageFile))
                    {
                        byte[] emptyPartition = new byte[sectorSizeInBytes];
                        if (patten == EMPTY_PATTEN.EMPTY_PATTEN_ALL_0)
                        {
                            Array.Clear(emptyPartition, 0, (int)sectorSizeInBytes);
                        }
                        else
                        {
                            // The ones pattern fills the buffer with the byte value 255. The zero
                            // pattern is cleared with Array.Clear.
                            memset(emptyPartition, 255, (int)sectorSizeInBytes);
                        }
                        for (uint index = 0; index < numPartitionSectors; index++)
                        {
                            outFile.Write(emptyPartition, 0, (int)sectorSizeInBytes);
                        }
                        outFile.Close();
                    }
                }
                // Verification runs on both fresh and cached files, so a damaged or truncated
                // cached file stops the step before upload.
                using (FileStream inFile = File.OpenRead(imageFile))
                {
                    FileInfo imageFileInfo = new FileInfo(imageFile);
                    // The expected length is computed in 64 bits, so a request of 4 GiB or more
                    // does not wrap around.
                    if (imageFileInfo.Length != (long)sectorSizeInBytes * numPartitionSectors)
                    {
                        throw new Exception("empty section file size is not correct");
                    }

                    // The expected sector is rebuilt the same way as during creation, and each
                    // sector read from the file is compared against it.
                    byte[] emptyPartition = new byte[sectorSizeInBytes];
                    if (patten == EMPTY_PATTEN.EMPTY_PATTEN_ALL_0)
                    {
                        Array.Clear(emptyPartition, 0, (int)sectorSizeInBytes);
                    }
                    else
                    {
                        memset(emptyPartition, 255, (int)sectorSizeInBytes);
                    }
                    byte[] diskSector = new byte[sectorSizeInBytes];
                    for (uint index = 0; index < numPartitionSectors; index++)
                    {
                        inFile.Read(diskSector, 0, (int)sectorSizeInBytes);
                        if (0 != memcmp(diskSector, emptyPartition, new UIntPtr(sectorSizeInBytes)))
                        {
                            // The message carries the index of the first sector that did not
                            // match.
                            throw new Exception("empty section file data is not valid index " + index.ToString());
                        }
                    }
                    inFile.Close();
                }
                // The mutex is released before the upload, so other calls can use the pattern
                // files while the phone call runs. Clearing the flag keeps finally from releasing
                // it a second time.
                rawprogram_mutex.ReleaseMutex();
                mutexIsClaimed = false;
                // startSector is a string and is passed unchanged. The sector count, sector size
                // and file go with it to the single-image upload, which fills the outputs.
                phone.QPHONEMS_UploadEmmcSingleImage_FireHose(physicalPartitionNumber, startSector, numPartitionSectors, sectorSizeInBytes, imageFile, ref imageSizeInMB, ref throughput);

                return true;
            }
            catch (Exception excpt)
            {
                UpdateDebugWindow(excpt.Message);
                return false;
            }
            finally
            {
                // Releases the mutex only on the exception paths taken while it was held.
                if (mutexIsClaimed)
                    rawprogram_mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Reads a range of sectors from the device into a file in the build folder, optionally
        /// tagging the file name with a serial number.
        /// </summary>
        [QTMParameter(ArgumentName = "startSector", DefaultValue = "0", Description = "start sector index, can be a positive number or NUM_DISK_SECTORS-n")]
        [QTMParameter(ArgumentName = "numPartitionSectors", DefaultValue = "256", Description = "empty sector number")]
        [QTMParameter(ArgumentName = "sectorSizeInBytes", DefaultValue = "512", Description = "sector size in bytes")]
        [QTMParameter(ArgumentName = "physicalPartitionNumber", DefaultValue = "0", Description = "the physical partition number of emmc")]
        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_BackupEmmcDataBlock_FireHose(
            UInt32 physicalPartitionNumber,
            string startSector,
            UInt32 numPartitionSectors,
            UInt32 sectorSizeInBytes,
            string imagefile,
            bool appendSerialNumber,
            string serialNumber)
        {
            UpdateDebugWindow("--------------------------QPHONEMS_BackupEmmcDataBlock_FireHose----------------------------\r\n");
            try
            {
                string qualifiedOutputPath = "";
                GlobalVariable.GetGlobalVariable("BINARY_IMAGE_FOLDER_PATH", out qualifiedOutputPath);
                if (!Directory.Exists(qualifiedOutputPath))
                {
                    UpdateDebugWindow("Build directory does not exists !" + qualifiedOutputPath);
                    return false;
                }
                // The serial number is added after the full name, extension included. For example,
                // "backup.bin" and "SN1" give "backup.bin_SN1".
                if (appendSerialNumber)
                {
                    imagefile += "_";
                    imagefile += serialNumber;
                }
                // Path.Combine returns imagefile unchanged when it is already rooted, so a full
                // path bypasses the build folder.
                imagefile = Path.Combine(qualifiedOutputPath, imagefile);


                // A file left by an earlier run is deleted first, so the read starts with no
                // existing file at that path.
                if (File.Exists(imagefile))
                {
                    UpdateDebugWindow(String.Format("File {0} exists! will delete it", imagefile));
                    File.Delete(imagefile);
                }
                // The size and throughput from the read are kept in locals and not returned,
                // because this step has no out parameters.
                float imageSize = 0;
                float throughput = 0;
                phone.QPHONEMS_ReadEmmcDataBlock_FireHose(physicalPartitionNumber, startSector, numPartitionSectors, sectorSizeInBytes, imagefile, ref imageSize, ref throughput);

                return true;
            }
            catch (Exception schemaExcpt)
            {
                UpdateDebugWindow("Exception: " + schemaExcpt.Message);
                return false;
            }
        }
    }
}
