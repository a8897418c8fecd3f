/*
 * Checks the download mode steps of SwDownloadTest against the stub phone, using the test, folder,
 * InFolder and Window members of HostFixture. Each test sets fields on test, calls one or more
 * steps, and then checks the returned bool, the error fields, or the "Name(arguments)" lines the
 * stub reports into Window. Some tests also check that a call never reached the stub, which shows
 * the step rejected its input first.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;
using static SwDownload.SwDownloadTest;

namespace SwDownload.Tests
{
    // The download mode steps: NOP, image uploads, SPC, EFS sync, multi-SIM and device status.
    public class DownloadModeTests : HostFixture
    {
        [Fact]
        public void DloadNopIsSent()
        {
            Assert.True(test.QPHONEMS_DLoad_SendNop(1000));
            Assert.True(test.QPHONEMS_DLoad_SendNop_WithRetries(1000, 3, 10));
            // Exactly two NOP lines appear, even with three retries allowed, so the retrying step
            // stops after its first success.
            Assert.Equal(2, Regex.Matches(Window, @"QPHONEMS_DLoad_SendNop\(1000\)").Count);
        }

        [Fact]
        public void DloadNopNeedsAConnectionAndItsRetriesReconnect()
        {
            Assert.True(test.DisconnectFromServer());
            // The stub's Take throws before reporting when nothing is connected, so this failed
            // NOP leaves no line in Window.
            Assert.False(test.QPHONEMS_DLoad_SendNop(1000));
            Assert.True(test.QPHONEMS_DLoad_SendNop_WithRetries(1000, 2, 10));
            // One connect on port 3 is the one the test began with, and the second shows that the
            // retrying step reconnected before its NOP; the single NOP line is that retry's.
            Assert.Equal(2, Regex.Matches(Window, @"ConnectToServer\(3\)").Count);
            Assert.Single(Regex.Matches(Window, @"QPHONEMS_DLoad_SendNop\(1000\)"));
        }

        [Fact]
        public void EmmcUserPartitionImageIsUploadedWithTheProgrammer()
        {
            string image = InFolder("user.img");
            string programmer = InFolder("prog.mbn");
            // The step is given bare names, yet the stub must see the paths InFolder returns, so
            // the step resolves names in the test folder.
            test.sARMPRGFileName = "prog.mbn";
            test.iSleepTimeToDOWNLOADmode = 5;
            test.iSleepTimeToGOcommand = 2;
            test.bUseTrustedMode = SelectOption.Yes;
            Assert.True(test.QPHONEMS_UploadEmmcUserParitionImage("user.img"));
            Assert.Equal(0, test.QMSLErrorCode);
            // 1 comes from bUseTrustedMode Yes and 0 from bSkipGoToDownload left at No; the times
            // are the fields 5 and 2 multiplied by 1000.
            Assert.Contains("QPHONEMS_UploadEmmcUserParitionImage(" + programmer + ", " + image + ", 1, 0, 5000, 2000)", Window);
        }

        [Fact]
        public void NorImageIsUploaded()
        {
            string programmer = InFolder("prog.mbn");
            string image = InFolder("nor.mbn");
            test.iSleepTimeToDOWNLOADmode = 3;
            test.iSleepTimeToGOcommand = 1;
            Assert.True(test.QPHONEMS_UploadNORImage("prog.mbn", "nor.mbn", SelectOption.Yes, SelectOption.No));
            // In the stub's parameter order, 1 and 0 are skipGoToDownload and downloadReset, and
            // the times are 3000 and 1000.
            Assert.Contains("QPHONEMS_UploadNORImage(" + programmer + ", " + image + ", 1, 0, 3000, 1000)", Window);
        }

        [Fact]
        public void EmmcUserPartitionImageWithCdtIsUploaded()
        {
            string programmer = InFolder("prog.mbn");
            string rawprogram = InFolder("rawprogram0.xml");
            string patch = InFolder("patch0.xml");
            string image = InFolder("user.img");
            test.iSleepTimeToDOWNLOADmode = 3;
            test.iSleepTimeToGOcommand = 1;
            Assert.True(test.QPHONEMS_UploadEmmcUserParitionImageWithCDT("prog.mbn", "rawprogram0.xml", "patch0.xml", "user.img", SelectOption.Yes));
            Assert.Contains("QPHONEMS_UploadEmmcUserParitionImageWithCDT(" + programmer + ", " + rawprogram + ", " + patch + ", " + image + ", 1, 3000, 1000)", Window);
        }

        [Fact]
        public void SleepTimesDoNotCompound()
        {
            InFolder("user.img");
            InFolder("prog.mbn");
            test.iSleepTimeToDOWNLOADmode = 5;
            Assert.True(test.QPHONEMS_UploadEmmcUserParitionImage("user.img"));
            Assert.True(test.QPHONEMS_UploadEmmcUserParitionImage("user.img"));
            Assert.True(test.QPHONEMS_UploadNORImage("prog.mbn", "user.img", SelectOption.No, SelectOption.No));
            // Empty names pass, because neither the step nor the stub's CheckDownloadFiles asks
            // for an empty name's file.
            Assert.True(test.QPHONEMS_UploadEmmcUserParitionImageWithCDT("", "", "", "user.img", SelectOption.No));
            // Each of the four calls reports 5000, with 0 for the unset go command time. The field
            // still holding 5 shows that the multiplying is done on a copy.
            Assert.Equal(4, Regex.Matches(Window, @", 5000, 0\)").Count);
            Assert.Equal(5, test.iSleepTimeToDOWNLOADmode);
        }

        [Fact]
        public void UploadChecksTheImageAndProgrammerFiles()
        {
            // user.img does not exist yet, so the image check fails before any programmer check.
            Assert.False(test.QPHONEMS_UploadEmmcUserParitionImage("user.img"));
            Assert.Equal((int)ErrorCodes.QPHONEMS_UPLOADEMMCUSERPARTITIONIMAGE_FAIL_EMMC_USER_PRATITION_IMAGE_FILE_NOT_EXIST, test.SwDownloadErrCode);
            InFolder("user.img");
            test.sARMPRGFileName = "prog.mbn";
            Assert.False(test.QPHONEMS_UploadEmmcUserParitionImage("user.img"));
            Assert.Equal((int)ErrorCodes.QPHONEMS_UPLOADEMMCUSERPARTITIONIMAGE_FAIL_ARM_PRG_FILE_NOT_EXIST, test.SwDownloadErrCode);
            Assert.False(test.QPHONEMS_UploadNORImage("prog.mbn", "user.img", SelectOption.No, SelectOption.No));
            // A missing NOR image fails even when no programmer is named.
            Assert.False(test.QPHONEMS_UploadNORImage("", "nor.mbn", SelectOption.No, SelectOption.No));
            Assert.False(test.QPHONEMS_UploadEmmcUserParitionImageWithCDT("", "", "patch0.xml", "user.img", SelectOption.No));
            // No Upload call reached the stub, so every one of these failures came from the step's
            // own file checks.
            Assert.DoesNotMatch(@"Upload\w+\(", Window);
        }

        [Fact]
        public void UploadReportsThePhonesErrorCodeAndMessage()
        {
            InFolder("user.img");
            // This is an absolute path in a folder that does not exist, so the stub's
            // CheckDownloadFiles returns 1 with its "not found" text.
            test.sARMPRGFileName = Path.Combine(folder, "none", "prog.mbn");
            Assert.False(test.QPHONEMS_UploadEmmcUserParitionImage("user.img"));
            Assert.Equal(1, test.QMSLErrorCode);
            Assert.Equal("File " + test.sARMPRGFileName + " not found", test.SwDownloadErrorInfo);
            // The step copies the stub's error code, error text and call log into QMSLErrorCode,
            // SwDownloadErrorInfo and sCallBackInfo.
            Assert.Contains("QPHONEMS_UploadEmmcUserParitionImage(" + test.sARMPRGFileName, test.sCallBackInfo);
        }

        [Fact]
        public void MultiSimSettingsAreSet()
        {
            Assert.True(test.QPHONEMS_NV_SetTargetSupportMultiSIM(true));
            Assert.True(test.QPHONEMS_NV_SetCurrentSubscriptionIndex(1));
            Assert.Contains("NV_SetTargetSupportMultiSIM(True)", Window);
            Assert.Contains("NV_SetCurrentSubscriptionIndex(1)", Window);
        }

        [Fact]
        public void EfsIsSynced()
        {
            Assert.True(test.QPHONEMS_EfsSyncWithWait(500));
            Assert.Contains("EFS_SyncWithWait(500)", Window);
        }

        [Fact]
        public void SpcIsSentAsSixBytes()
        {
            // An empty code becomes six zero bytes. "123456" is sent as its character codes, which
            // the stub prints in hex as 313233343536.
            Assert.True(test.QPHONEMS_SendDefaultSPC(""));
            Assert.True(test.QPHONEMS_SendDefaultSPC("123456"));
            Assert.Contains("SendSPC(000000000000)", Window);
            Assert.Contains("SendSPC(313233343536)", Window);
        }

        [Fact]
        public void SpcOfAnotherLengthIsRefused()
        {
            // Five characters are refused by the step itself, since no SendSPC line reaches the
            // stub.
            Assert.False(test.QPHONEMS_SendDefaultSPC("12345"));
            Assert.Equal((int)ErrorCodes.SENDSPC_FAIL, test.SwDownloadErrCode);
            Assert.DoesNotContain("SendSPC(", Window);
        }

        [Fact]
        public void DeviceStatusIsDownloadMode()
        {
            Assert.True(test.CheckDeviceStatus(1000, out string mode));
            // The stub's CheckPhoneStatus raises nothing while connected, and the step reports
            // that as download mode.
            Assert.Equal("In e Download Mode", mode);
        }

        [Fact]
        public void DeviceStatusWithoutAConnectionIsNotDownloadMode()
        {
            test.DisconnectFromServer();
            Assert.False(test.CheckDeviceStatus(1000, out string mode));
            Assert.Equal("Not in e Download Mode", mode);
            // Not being in download mode is reported through the return value and text only; the
            // error code stays PASS.
            Assert.Equal((int)ErrorCodes.PASS, test.SwDownloadErrCode);
        }
    }
}
