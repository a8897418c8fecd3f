/*
 * Tests the Firehose steps of SwDownloadTest against the phone connection that HostFixture opens.
 * Each test checks three things: the step's return value, the files left in the temporary image
 * folder, and the calls and messages written to the captured debug window. The private helpers fix
 * every argument no test varies, so Flash, Empty and Backup all address the same 256 × 512-byte
 * block. xUnit builds a new instance for each test, so every test starts with an empty folder and
 * window.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using QC.QTMDotNetKernelInterface;
using Xunit;
using static SwDownload.SwDownloadTest;

namespace SwDownload.Tests
{
    // The Firehose steps: flash, digest tables, settings, power, erase and data blocks.
    public class FlashTests : HostFixture
    {
        /// <summary>
        /// Every parameter except the rawprogram and patch names is filled with empty strings and
        /// 1, so only those two names and the returned image size change between tests.
        /// </summary>
        bool Flash(string rawprogram, string patch, out float imageSizeInMB)
        {
            return test.QPHONEMS_UploadEmmcImages_FireHose(rawprogram, patch, "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", 1, out imageSizeInMB, out _);
        }

        /// <summary>
        /// The block arguments match Backup's, so the 131072-byte pattern written here (256 × 512)
        /// is exactly what Backup reads back.
        /// </summary>
        bool Empty(EMPTY_PATTEN patten)
        {
            return test.QPHONEMS_FireHose_Empty(patten, 0, "0", 256, 512, out _, out _);
        }

        bool Backup(string imagefile)
        {
            return test.QPHONEMS_BackupEmmcDataBlock_FireHose(0, "0", 256, 512, imagefile, false, "");
        }

        /// <summary>
        /// Wraps the given entries in a contents document with one build named common and a root of
        /// "./", which is the shape the meta-build step parses.
        /// </summary>
        static string Contents(string files)
        {
            return "<contents><builds_flat><build><name>common</name><linux_root_path>./</linux_root_path>" + files + "</build></builds_flat></contents>";
        }

        /// <summary>
        /// Builds one entry whose element name is the kind, e.g. Entry("download_file", "boot.img",
        /// "bin/") gives a download_file element holding those two children.
        /// </summary>
        static string Entry(string kind, string fileName, string filePath)
        {
            return string.Format("<{0}><file_name>{1}</file_name><file_path>{2}</file_path></{0}>", kind, fileName, filePath);
        }

        [Fact]
        public void RawprogramAndPatchPairsAreFlashed()
        {
            string rawprogram = InFolder("rawprogram0.xml", "12345678");
            string patch = InFolder("patch0.xml", "1234");
            Assert.True(Flash("rawprogram0.xml", "patch0.xml", out float imageSizeInMB));
            // The files hold 8 and 4 bytes, so the expected size is (8 + 4) / 1048576 MB.
            Assert.Equal(12 / 1048576f, imageSizeInMB);
            // The bare names reach the upload call as full paths inside the image folder.
            Assert.Contains("QPHONEMS_UploadEmmcImages_FireHose(" + rawprogram + ", " + patch + ", , ", Window);
        }

        [Fact]
        public void BareNamesMustBeInTheImageFolderWhileNamesWithAFolderArePassedOn()
        {
            // A bare name is looked up in the image folder and the step stops before the upload
            // call when the file is absent.
            Assert.False(Flash("rawprogram0.xml", "", out _));
            Assert.Contains("File " + folder + "/rawprogram0.xml does not exist!", Window);
            Assert.DoesNotContain("QPHONEMS_UploadEmmcImages_FireHose(", Window);
            // A name that already has a folder is passed through unchanged, so the upload call is
            // made and logged even though the file does not exist.
            Assert.False(Flash("/nowhere/rawprogram0.xml", "", out _));
            Assert.Contains("QPHONEMS_UploadEmmcImages_FireHose(/nowhere/rawprogram0.xml, ", Window);
        }

        [Fact]
        public void EveryFileStepFailsWithoutTheImageFolder()
        {
            // The image folder points at a subdirectory that was never created, so every step
            // below should fail before it touches the phone.
            GlobalVariable.SetGlobalVariable("BINARY_IMAGE_FOLDER_PATH", Path.Combine(folder, "none"));
            Assert.False(Flash("", "", out _));
            Assert.False(test.QPHONEMS_UploadEmmcMetaBuildContent_FireHose("contents.xml", out _, out _));
            Assert.False(test.QPHONEMS_EnableVIP(2048, "digest.bin", ""));
            Assert.False(test.QPHONEMS_EnableDryRun(2048, "digest.bin", "chained.bin"));
            Assert.False(Empty(EMPTY_PATTEN.EMPTY_PATTEN_ALL_0));
            Assert.False(Backup("blk.bin"));
            Assert.False(test.QPHONEMS_RestoreEmmcDataBlock_FireHose(0, "0", 256, 512, "blk.bin", false, ""));
            Assert.False(test.QPHONEMS_UploadNORImage("prog.mbn", "nor.mbn", SelectOption.No, SelectOption.No));
            Assert.False(test.QPHONEMS_UploadEmmcUserParitionImageWithCDT("", "", "", "user.img", SelectOption.No));
            Assert.False(test.QPHONEMS_UploadEmmcUserParitionImage("user.img"));
            // Only the error code of the last call is checked.
            Assert.Equal((int)ErrorCodes.QPHONEMS_UPLOADEMMCUSERPARTITIONIMAGE_FAIL_BUILD_DIR_NOT_EXIST, test.SwDownloadErrCode);
        }

        [Fact]
        public void MetaBuildContentFlashesThePartitionFilesFoundInItsFolders()
        {
            InFolder("emmc/rawprogram0.xml", "12345678");
            InFolder("emmc/patch0.xml", "1234");
            InFolder("contents.xml", Contents(Entry("partition_file", "rawprogram0.xml", "emmc/") + Entry("partition_patch_file", "patch0.xml", "emmc/")
                + Entry("download_file", "NON-HLOS.bin", "bin/") + Entry("download_file", "boot.img", "bin/")));
            Assert.True(test.QPHONEMS_UploadEmmcMetaBuildContent_FireHose("contents.xml", out float imageSizeInMB, out _));
            Assert.Equal(12 / 1048576f, imageSizeInMB);
            // Each of the four entries is logged once under the build name.
            Assert.Equal(4, Regex.Matches(Window, "Build common: ").Count);
            // The two download_file entries share bin/, so the search paths hold just the emmc and
            // bin folders, each joined to the image folder.
            Assert.Contains("QPHONEMS_UploadEmmcMetaBuildContent_FireHose(rawprogram0.xml, patch0.xml, " + folder + "/emmc/, " + folder + "/bin/)", Window);
        }

        [Fact]
        public void MetaBuildSearchPathsAreLimitedInCountAndLength()
        {
            // There are 101 distinct folders, one more than the limit named in the expected
            // message.
            InFolder("many.xml", Contents(string.Concat(Enumerable.Range(0, 101).Select(index => Entry("download_file", "image.bin", "bin" + index + "/")))));
            Assert.False(test.QPHONEMS_UploadEmmcMetaBuildContent_FireHose("many.xml", out _, out _));
            Assert.Contains("maximum file supported is 100", Window);
            // A 250-character folder plus the image folder path exceeds the length limit.
            InFolder("long.xml", Contents(Entry("download_file", "image.bin", new string('b', 250) + "/")));
            Assert.False(test.QPHONEMS_UploadEmmcMetaBuildContent_FireHose("long.xml", out _, out _));
            Assert.Contains("File name is too long", Window);
            // Neither oversized contents file reaches the upload call.
            Assert.DoesNotContain("QPHONEMS_UploadEmmcMetaBuildContent_FireHose(", Window);
        }

        [Fact]
        public void VipSendsTheDigestTable()
        {
            string digest = InFolder("digest.bin");
            Assert.True(test.QPHONEMS_EnableVIP(2048, "digest.bin", ""));
            // An empty chained-table name is passed through as an empty argument.
            Assert.Contains("QPHONEMS_EnableVIP_FireHose(2048, " + digest + ", )", Window);
        }

        [Fact]
        public void VipNeedsTheDigestTableButOnlyLogsAMissingChainedTable()
        {
            // The digest table is required, so the step fails while it is absent.
            Assert.False(test.QPHONEMS_EnableVIP(2048, "digest.bin", ""));
            InFolder("digest.bin");
            // A missing chained table is only logged, and the step still succeeds.
            Assert.True(test.QPHONEMS_EnableVIP(2048, "digest.bin", "chained.bin"));
            Assert.Contains("Failed to find the file: " + folder + "/chained.bin", Window);
        }

        [Fact]
        public void DryRunSendsTheDigestTablesInTheImageFolder()
        {
            // Dry run succeeds with neither file present and passes both names joined to the image
            // folder.
            Assert.True(test.QPHONEMS_EnableDryRun(4096, "digest.bin", "chained.bin"));
            Assert.Contains("QPHONEMS_EnableDryRun_FireHose(4096, " + folder + "/digest.bin, " + folder + "/chained.bin)", Window);
        }

        [Fact]
        public void ReadBackValidationSelectsTheFirehoseMode()
        {
            Assert.True(test.QPHONEMS_EnableReadDataValidation_Firehose(true));
            Assert.True(test.QPHONEMS_EnableReadDataWithSHA256Validation_Firehose(true));
            Assert.True(test.QPHONEMS_EnableReadSHA256Validation_Firehose(true));
            Assert.True(test.QPHONEMS_SetReadbackMode_Firehose(5));
            Assert.True(test.QPHONEMS_EnableReadSHA256Validation_Firehose(false));
            Assert.False(test.QPHONEMS_SetReadbackMode_Firehose(6));
            // The modes are logged in call order: 1, 4 and 3 come from the three enable switches,
            // 5 is passed directly, and turning SHA256 off gives 0. Mode 6 is still logged even
            // though its call returns false.
            Assert.Equal(new[] { "1", "4", "3", "5", "0", "6" }, Regex.Matches(Window, @"ReadDataValidation_FireHose\((\d+)\)").Select(match => match.Groups[1].Value));
        }

        [Fact]
        public void DataLogToFileIsSet()
        {
            Assert.True(test.QPHONEMS_EnableDataLogToFile_Firehose(true));
            Assert.Contains("QPHONEMS_EnableDataLogToFile_FireHose(True)", Window);
        }

        [Fact]
        public void SendDataDelayIsSet()
        {
            Assert.True(test.QPHONEMS_SetSendDataDelay_Firehose(20));
            Assert.Contains("QPHONEMS_SetSendDataDelay_FireHose(20)", Window);
        }

        [Fact]
        public void ResetOrPowerOffWithADelay()
        {
            Assert.True(test.QPHONEMS_FireHose_Reset("reset", 0));
            Assert.True(test.QPHONEMS_FireHose_Reset("off", 5));
            // Only "reset" and "off" are accepted.
            Assert.False(test.QPHONEMS_FireHose_Reset("boot", 0));
            Assert.Contains("QPHONEMS_FireHosePower_WithDelay(off, 5)", Window);
        }

        [Fact]
        public void EraseClearsTheUserPartitionOnly()
        {
            Assert.True(Empty(EMPTY_PATTEN.EMPTY_PATTEN_ALL_1));
            // Erase with "1" is refused and only "0" is accepted.
            Assert.False(test.QPHONEMS_FireHose_Erase("1", 8000));
            Assert.True(test.QPHONEMS_FireHose_Erase("0", 8000));
            Assert.True(Backup("blk.bin"));
            // Erasing turns the 0xFF pattern into 131072 zero bytes.
            Assert.Equal(new byte[131072], File.ReadAllBytes(Path.Combine(folder, "blk.bin")));
        }

        [Fact]
        public void EmptyMakesThePatternFileOnceThenReusesIt()
        {
            Assert.True(Empty(EMPTY_PATTEN.EMPTY_PATTEN_ALL_1));
            Assert.True(Empty(EMPTY_PATTEN.EMPTY_PATTEN_ALL_0));
            Assert.True(Empty(EMPTY_PATTEN.EMPTY_PATTEN_ALL_1));
            // The pattern file names carry the block arguments 0, 256 and 512.
            Assert.Equal(Enumerable.Repeat((byte)0xFF, 131072), File.ReadAllBytes(Path.Combine(folder, "One_Out_0_256_512.bin")));
            Assert.Equal(new byte[131072], File.ReadAllBytes(Path.Combine(folder, "Zero_Out_0_256_512.bin")));
            // Only the first ALL_1 call and the ALL_0 call create a file; the third call reuses
            // One_Out.
            Assert.Equal(2, Regex.Matches(Window, "create it").Count);
            // Each of the three calls uploads the pattern to the same block.
            Assert.Equal(3, Regex.Matches(Window, @"QPHONEMS_UploadEmmcSingleImage_FireHose\(0, 0, 256, 512, ").Count);
        }

        [Fact]
        public void EmptyRefusesABadPatternFileAndFreesTheMutex()
        {
            string patternFile = Path.Combine(folder, "Zero_Out_0_256_512.bin");
            // A 100-byte file does not match the 131072 bytes the step expects.
            File.WriteAllBytes(patternFile, new byte[100]);
            Assert.False(Empty(EMPTY_PATTEN.EMPTY_PATTEN_ALL_0));
            Assert.Contains("empty section file size is not correct", Window);
            byte[] altered = new byte[131072];
            // Byte 600 falls in the second 512-byte unit (600 / 512 = 1), which matches the index
            // reported below.
            altered[600] = 1;
            File.WriteAllBytes(patternFile, altered);
            Assert.False(Empty(EMPTY_PATTEN.EMPTY_PATTEN_ALL_0));
            Assert.Contains("empty section file data is not valid index 1", Window);
            // Neither bad file is uploaded.
            Assert.DoesNotContain("QPHONEMS_UploadEmmcSingleImage_FireHose(", Window);
            bool emptied = false;
            // A second thread is needed because a mutex left held by this thread would still let
            // this thread re-enter it. The ALL_1 call uses the separate One_Out file, so it can
            // succeed only if the failed calls released the mutex.
            var other = new Thread(() => emptied = Empty(EMPTY_PATTEN.EMPTY_PATTEN_ALL_1));
            other.Start();
            Assert.True(other.Join(TimeSpan.FromSeconds(10)) && emptied);
        }

        [Fact]
        public void BackupWritesTheBlockAsThePhoneHoldsIt()
        {
            Assert.True(Empty(EMPTY_PATTEN.EMPTY_PATTEN_ALL_1));
            // The earlier file is replaced, not appended to.
            InFolder("blk.bin", "an earlier backup");
            Assert.True(Backup("blk.bin"));
            Assert.Equal(Enumerable.Repeat((byte)0xFF, 131072), File.ReadAllBytes(Path.Combine(folder, "blk.bin")));
        }

        [Fact]
        public void RestoreWritesTheFileBackToTheBlock()
        {
            // The 1024 bytes fill the two 512-byte units starting at "34".
            byte[] saved = Enumerable.Range(0, 1024).Select(index => (byte)index).ToArray();
            File.WriteAllBytes(Path.Combine(folder, "saved.bin"), saved);
            Assert.True(test.QPHONEMS_RestoreEmmcDataBlock_FireHose(0, "34", 2, 512, "saved.bin", false, ""));
            Assert.True(test.QPHONEMS_BackupEmmcDataBlock_FireHose(0, "34", 2, 512, "again.bin", false, ""));
            Assert.Equal(saved, File.ReadAllBytes(Path.Combine(folder, "again.bin")));
        }

        [Fact]
        public void TheSerialNumberFollowsTheBlockFileName()
        {
            // With the flag set, the serial number is appended to the block file name after an
            // underscore.
            Assert.True(test.QPHONEMS_BackupEmmcDataBlock_FireHose(0, "0", 1, 512, "blk.bin", true, "1234"));
            Assert.True(File.Exists(Path.Combine(folder, "blk.bin_1234")));
            Assert.True(test.QPHONEMS_RestoreEmmcDataBlock_FireHose(0, "0", 1, 512, "blk.bin", true, "1234"));
            // Without the suffix the restore looks for blk.bin, which was never written.
            Assert.False(test.QPHONEMS_RestoreEmmcDataBlock_FireHose(0, "0", 1, 512, "blk.bin", false, ""));
        }
    }
}
