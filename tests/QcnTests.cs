/*
 * Tests the QCN steps of SwDownloadTest: writing NV items from a QCN file to the phone, backing up
 * all items, downloading only the items a definition file lists, and building file names from the
 * port, panel and serial number. The constructor writes cal.qcn with items 10 and 20, one "id
 * value" pair per line. Tests that upload it first therefore give the phone known contents for
 * backup and download to read back.
 */
using System.IO;
using QC.QTMDotNetKernelInterface;
using Xunit;
using static SwDownload.SwDownloadTest;

namespace SwDownload.Tests
{
    // The QCN steps: NV items between the phone and QCN files.
    public class QcnTests : HostFixture
    {
        const SelectOption No = SelectOption.No;
        const SelectOption Yes = SelectOption.Yes;

        /// <summary>
        /// The name is joined onto the image folder, so tests pass bare names. The fifth option is
        /// always No.
        /// </summary>
        bool UploadQcn(string qcnFile, SelectOption addPort = No, SelectOption addSn = No, SelectOption addPanel = No)
        {
            return test.QPHONEMS_UploadQcnFileToPhone(Path.Combine(folder, qcnFile), true, addPort, addSn, No, addPanel, out _, out _, out _);
        }

        bool DownloadQcn(string nvDefinitionFile, string qcnFile, SelectOption addPort, SelectOption addSn, SelectOption addDefaultSn)
        {
            return test.QPHONEMS_DownloadQcnFileFromPhone(nvDefinitionFile, Path.Combine(folder, qcnFile), false, addPort, addSn, addDefaultSn, out _, out _, out _);
        }

        bool BackupQcn(string qcnFile, SelectOption addPort = No, SelectOption addSn = No, SelectOption addPanel = No)
        {
            return test.QPHONEMS_BackupNVFromMobileToQCN(Path.Combine(folder, qcnFile), false, addPort, addSn, No, addPanel, out _, out _, out _);
        }

        public QcnTests()
        {
            // xUnit builds a new instance for each test, so every test starts with this file.
            InFolder("cal.qcn", "10 0A\n20 1B2C\n");
        }

        [Fact]
        public void UploadWritesTheQcnItemsToThePhone()
        {
            Assert.True(UploadQcn("cal.qcn"));
            Assert.Contains("NV item to phone(10, 0A)", Window);
            Assert.Contains("NV item to phone(20, 1B2C)", Window);
        }

        [Fact]
        public void BackupWritesAllThePhonesItems()
        {
            Assert.True(UploadQcn("cal.qcn"));
            Assert.True(BackupQcn("backup.qcn"));
            // The backup writes both uploaded items in the same "id value" form that cal.qcn uses.
            Assert.Equal(new[] { "10 0A", "20 1B2C" }, File.ReadAllLines(Path.Combine(folder, "backup.qcn")));
        }

        [Fact]
        public void DownloadWritesTheDefinedItems()
        {
            Assert.True(UploadQcn("cal.qcn"));
            Assert.True(DownloadQcn(InFolder("nv.def", "20\n30\n"), "nv.qcn", No, No, No));
            // Item 10 is not in the definition and item 30 was never uploaded, so only item 20 is
            // written.
            Assert.Equal(new[] { "20 1B2C" }, File.ReadAllLines(Path.Combine(folder, "nv.qcn")));
        }

        [Fact]
        public void QcnNamesTakeThePortAndTheSerialNumberOrItsDefault()
        {
            string definition = InFolder("nv.def", "10\n");
            GlobalVariable.SetGlobalVariable("SN", "A1");
            Assert.True(DownloadQcn(definition, "nv.qcn", Yes, Yes, No));
            // Port 3 from the fixture and serial number A1 are inserted before the extension.
            Assert.True(File.Exists(Path.Combine(folder, "nv3A1.qcn")));
            GlobalVariable.SetGlobalVariable("SN", "");
            Assert.True(DownloadQcn(definition, "nvd.qcn", No, Yes, Yes));
            // With SN empty and the default option chosen, the default serial text is inserted
            // instead.
            Assert.True(File.Exists(Path.Combine(folder, "nvdN00000000.qcn")));
            Assert.True(DownloadQcn(definition, "nvs.qcn", No, Yes, No));
            // With SN empty and no default, the name stays unchanged.
            Assert.True(File.Exists(Path.Combine(folder, "nvs.qcn")));
            // With no dot in the name, adding the port fails.
            Assert.False(DownloadQcn(definition, "nvqcn", Yes, No, No));
        }

        [Fact]
        public void RestoreFindsTheBackupNamedWithPortPanelAndSerialNumber()
        {
            Assert.True(UploadQcn("cal.qcn"));
            GlobalVariable.SetGlobalVariable("DUT_INDEX", "2");
            GlobalVariable.SetGlobalVariable("SN", "X");
            Assert.True(BackupQcn("bak.qcn", Yes, Yes, Yes));
            // The parts are inserted in order: port 3, then panel 2, then serial number X.
            Assert.True(File.Exists(Path.Combine(folder, "bak32X.qcn")));
            Assert.True(UploadQcn("bak.qcn", Yes, Yes, Yes));
            // Restore builds the same name in the same order, and the log shows the stage after
            // the panel is added.
            Assert.Contains("Added the Panel (DUT_INDEX) to the file name: " + folder + "/bak32.qcn", Window);
        }

        [Fact]
        public void MissingDefinitionOrQcnFilesFailWithTheirCodes()
        {
            Assert.False(test.QPHONEMS_DownloadQcnFileFromPhone(Path.Combine(folder, "none.def"), Path.Combine(folder, "nv.qcn"), false, No, No, No, out int resultCode, out _, out _));
            Assert.Equal((int)ErrorCodes.QPHONEMS_DOWNLOADQCNFILEFROMPHONE_FAIL_NVDEF_FILE_NOT_FOUND, test.SwDownloadErrCode);
            // A missing definition file also makes the result code -1.
            Assert.Equal(-1, resultCode);
            Assert.False(test.QPHONEMS_UploadQcnFileToPhone(Path.Combine(folder, "none.qcn"), false, No, No, No, No, out _, out string message, out _));
            Assert.Equal((int)ErrorCodes.QPHONEMS_UPLOADQCNFILETOPHONE_FAIL_QCNFILE_NOT_FOUND, test.SwDownloadErrCode);
            Assert.Equal("QCN file: " + folder + "/none.qcn Not found!", message);
        }

        [Fact]
        public void BackupWithoutAConnectionFailsToConnect()
        {
            // Dropping the connection makes the backup fail at its connect stage, before any file
            // is written.
            test.DisconnectFromServer();
            Assert.False(BackupQcn("bak.qcn"));
            Assert.Equal((int)ErrorCodes.QPHONEMS_BACKUPNVFROMMOBILETOQCN_FAIL_CONNECT, test.SwDownloadErrCode);
            Assert.False(File.Exists(Path.Combine(folder, "bak.qcn")));
        }
    }
}
