// Stand-in for the vendor's phone library (QMSL) and the phone behind it, neither of which can be had
// here. It holds only the calls the steps make. It keeps what a phone keeps (flash blocks, NV items,
// settings) so that what one call writes a later call reads back; it is no phone emulator and speaks
// no protocol. Its QCN file is plain text, one NV item a line: "number value".
namespace QC.QMSLPhone
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;

    public delegate void SwDownloadEventHandler(object sender, string information);

    public class Phone
    {
        public struct SWDL_eMMC_MetaBuild_SearchFileEntry
        {
            public string sSearchFileName;
        }

        public struct SWDL_eMMC_MetaBuild_SearchFileList
        {
            public SWDL_eMMC_MetaBuild_SearchFileEntry[] swdl_searchfileentry;
            public int iNumOfSearchFileEntry;
        }

        public struct SWDL_eMMC_UserPartitionEntry
        {
            public string sRawProgramFileName;
            public string sPatchFileName;
        }

        public struct SWDL_eMMC_UserPartitionFileList
        {
            public SWDL_eMMC_UserPartitionEntry[] swdl_eMMC_userpartitionentry;
            public int iNumOfPartitionEntry;
        }

        public struct SWDL_eMMC_MetaBuild_ContentFileList
        {
            public SWDL_eMMC_MetaBuild_SearchFileList pSearchFileList;
            public SWDL_eMMC_UserPartitionFileList pUserPartitionFileList;
        }

        public event SwDownloadEventHandler OnSwDownloadEvent;

        bool connected;
        bool qcnNvItemCallBacks;
        string lastSoftwareDownloadErrorInfo = "";
        // Flash content: physical partition, then start sector, to the bytes written there.
        readonly Dictionary<uint, Dictionary<string, byte[]>> blocks = new Dictionary<uint, Dictionary<string, byte[]>>();
        readonly Dictionary<string, string> settings = new Dictionary<string, string>();
        // NV items kept by the phone, and those the library holds between a load and a write.
        readonly SortedDictionary<uint, string> phoneNvItems = new SortedDictionary<uint, string>();
        SortedDictionary<uint, string> loadedNvItems = new SortedDictionary<uint, string>();
        List<uint> nvDefinition = new List<uint>();

        // Reports the call with its arguments; every call but the connection ones needs a phone.
        void Take(string call, params object[] args)
        {
            if (!connected)
            {
                throw new Exception("Phone is not connected");
            }
            Report(call, args);
        }

        void Report(string call, params object[] args)
        {
            OnSwDownloadEvent?.Invoke(this, call + "(" + string.Join(", ", args) + ")");
        }

        void Keep(string call, params object[] args)
        {
            Take(call, args);
            settings[call] = string.Join(", ", args);
        }

        /// <summary>
        /// This stub treats any port of 1 or above as a connected phone, whereas the library opens
        /// that port and connects to a phone on it.
        /// </summary>
        public void ConnectToServer(int comPort)
        {
            if (comPort < 1)
            {
                throw new Exception("No phone on COM port " + comPort);
            }
            connected = true;
            Report(nameof(ConnectToServer), comPort);
        }

        public void DisconnectServer()
        {
            connected = false;
            Report(nameof(DisconnectServer));
        }

        public bool IsPhoneConnected()
        {
            return connected;
        }

        // Total size of the files in MiB, and that over the time the call took.
        static void Measure(Stopwatch watch, IEnumerable<string> files, ref float imageSizeInMB, ref float throughput)
        {
            long bytes = 0;
            foreach (string file in files.Where(name => name.Length > 0))
            {
                if (!File.Exists(file))
                {
                    throw new FileNotFoundException("File " + file + " not found", file);
                }
                bytes += new FileInfo(file).Length;
            }
            imageSizeInMB = bytes / 1048576f;
            throughput = (float)(imageSizeInMB / watch.Elapsed.TotalSeconds);
        }

        /// <summary>
        /// In this stub the call only logs the names and sizes the files. Nothing goes into blocks,
        /// so a later ReadEmmcDataBlock returns zeros. The library instead writes the images into
        /// the phone's flash through Firehose.
        /// </summary>
        public void QPHONEMS_UploadEmmcImages_FireHose(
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
            ref float imageSizeInMB, ref float throughput,
            int numberOfFiles)
        {
            var watch = Stopwatch.StartNew();
            string[] files =
            {
                rawprogramfile1, patchfile1, rawprogramfile2, patchfile2, rawprogramfile3, patchfile3,
                rawprogramfile4, patchfile4, rawprogramfile5, patchfile5, rawprogramfile6, patchfile6,
                rawprogramfile7, patchfile7, rawprogramfile8, patchfile8, rawprogramfile9, patchfile9,
                rawprogramfile10, patchfile10,
            };
            Take(nameof(QPHONEMS_UploadEmmcImages_FireHose), string.Join(", ", files), numberOfFiles);
            Measure(watch, files, ref imageSizeInMB, ref throughput);
        }

        public void QPHONEMS_UploadEmmcMetaBuildContent_FireHose(SWDL_eMMC_MetaBuild_ContentFileList contentFileList, ref float imageSizeInMB, ref float throughput)
        {
            var watch = Stopwatch.StartNew();
            var folders = contentFileList.pSearchFileList.swdl_searchfileentry
                .Take(contentFileList.pSearchFileList.iNumOfSearchFileEntry)
                .Select(entry => entry.sSearchFileName).ToList();
            var entry0 = contentFileList.pUserPartitionFileList.swdl_eMMC_userpartitionentry[0];
            Take(nameof(QPHONEMS_UploadEmmcMetaBuildContent_FireHose), entry0.sRawProgramFileName, entry0.sPatchFileName, string.Join(", ", folders));
            var files = new List<string>();
            foreach (string name in new[] { entry0.sRawProgramFileName, entry0.sPatchFileName }.Where(name => name.Length > 0))
            {
                string found = folders.Select(folder => Path.Combine(folder, name)).FirstOrDefault(File.Exists);
                files.Add(found ?? throw new FileNotFoundException("File " + name + " not found in the search paths", name));
            }
            Measure(watch, files, ref imageSizeInMB, ref throughput);
        }

        public void QPHONEMS_UploadEmmcSingleImage_FireHose(uint physicalPartitionNumber, string startSector, uint numPartitionSectors, uint sectorSizeInBytes, string imageFile, ref float imageSizeInMB, ref float throughput)
        {
            var watch = Stopwatch.StartNew();
            Take(nameof(QPHONEMS_UploadEmmcSingleImage_FireHose), physicalPartitionNumber, startSector, numPartitionSectors, sectorSizeInBytes, imageFile);
            if (!blocks.ContainsKey(physicalPartitionNumber))
            {
                blocks[physicalPartitionNumber] = new Dictionary<string, byte[]>();
            }
            blocks[physicalPartitionNumber][startSector] = File.ReadAllBytes(imageFile);
            Measure(watch, new[] { imageFile }, ref imageSizeInMB, ref throughput);
        }

        public void QPHONEMS_ReadEmmcDataBlock_FireHose(uint physicalPartitionNumber, string startSector, uint numPartitionSectors, uint sectorSizeInBytes, string imageFile, ref float imageSizeInMB, ref float throughput)
        {
            var watch = Stopwatch.StartNew();
            Take(nameof(QPHONEMS_ReadEmmcDataBlock_FireHose), physicalPartitionNumber, startSector, numPartitionSectors, sectorSizeInBytes, imageFile);
            byte[] data = new byte[(long)numPartitionSectors * sectorSizeInBytes];
            if (blocks.TryGetValue(physicalPartitionNumber, out var partition) && partition.TryGetValue(startSector, out byte[] written))
            {
                Array.Copy(written, data, Math.Min(written.Length, data.Length));
            }
            File.WriteAllBytes(imageFile, data);
            Measure(watch, new[] { imageFile }, ref imageSizeInMB, ref throughput);
        }

        public void QPHONEMS_FireHoseErase(string driveNumber, uint timeout)
        {
            Take(nameof(QPHONEMS_FireHoseErase), driveNumber, timeout);
            if (driveNumber != "0")
            {
                throw new Exception("Erase is only available on the USER partition 0, not " + driveNumber);
            }
            blocks.Remove(0);
        }

        public void QPHONEMS_FireHosePower_WithDelay(string action, uint delayInSeconds)
        {
            Take(nameof(QPHONEMS_FireHosePower_WithDelay), action, delayInSeconds);
            if (action != "reset" && action != "off")
            {
                throw new Exception("Unknown power action " + action);
            }
        }

        public void QPHONEMS_EnableReadDataValidation_FireHose(byte mode)
        {
            Keep(nameof(QPHONEMS_EnableReadDataValidation_FireHose), mode);
            if (mode > 5)
            {
                throw new Exception("Unknown read data validation mode " + mode);
            }
        }

        public void QPHONEMS_EnableDataLogToFile_FireHose(bool enabled)
        {
            Keep(nameof(QPHONEMS_EnableDataLogToFile_FireHose), enabled);
        }

        public void QPHONEMS_SetSendDataDelay_FireHose(int timeInMilliSeconds)
        {
            Keep(nameof(QPHONEMS_SetSendDataDelay_FireHose), timeInMilliSeconds);
        }

        public void QPHONEMS_EnableVIP_FireHose(uint maxDigestTableSize, string digestTableToSign, string chainedDigestTable)
        {
            Keep(nameof(QPHONEMS_EnableVIP_FireHose), maxDigestTableSize, digestTableToSign, chainedDigestTable);
        }

        public void QPHONEMS_EnableDryRun_FireHose(uint maxDigestTableSize, string digestTableToSign, string chainedDigestTable)
        {
            Keep(nameof(QPHONEMS_EnableDryRun_FireHose), maxDigestTableSize, digestTableToSign, chainedDigestTable);
        }

        public void QPHONEMS_DLoad_SendNop(int timeoutMilliSec)
        {
            Take(nameof(QPHONEMS_DLoad_SendNop), timeoutMilliSec);
        }

        // Once connected, the phone is in download mode.
        public void CheckPhoneStatus(int timeOutMilliSecs)
        {
            Take(nameof(CheckPhoneStatus), timeOutMilliSecs);
        }

        public void EFS_SyncWithWait(int timeoutMilliSec)
        {
            Take(nameof(EFS_SyncWithWait), timeoutMilliSec);
        }

        // 0 when every named file exists; else 1, with the missing name as the last error info.
        uint CheckDownloadFiles(params string[] files)
        {
            foreach (string file in files.Where(name => name.Length > 0 && !File.Exists(name)))
            {
                lastSoftwareDownloadErrorInfo = "File " + file + " not found";
                return 1;
            }
            return 0;
        }

        public void QPHONEMS_UploadEmmcUserParitionImage(string armprgFile, string imageFile, byte useTrustedMode, byte skipGoToDownload, int sleepTimeToDownloadMode, int sleepTimeToGoCommand, ref uint errorCode)
        {
            Take(nameof(QPHONEMS_UploadEmmcUserParitionImage), armprgFile, imageFile, useTrustedMode, skipGoToDownload, sleepTimeToDownloadMode, sleepTimeToGoCommand);
            errorCode = CheckDownloadFiles(armprgFile, imageFile);
        }

        public void QPHONEMS_UploadNORImage(string armprgFile, string mbnFile, byte skipGoToDownload, byte downloadReset, int sleepTimeToDownloadMode, int sleepTimeToGoCommand, ref uint errorCode)
        {
            Take(nameof(QPHONEMS_UploadNORImage), armprgFile, mbnFile, skipGoToDownload, downloadReset, sleepTimeToDownloadMode, sleepTimeToGoCommand);
            errorCode = CheckDownloadFiles(armprgFile, mbnFile);
        }

        public void QPHONEMS_UploadEmmcUserParitionImageWithCDT(string armprgFile, string rawProgramFile, string patchFile, string imageFile, byte useTrustedMode, int sleepTimeToDownloadMode, int sleepTimeToGoCommand, ref uint errorCode)
        {
            Take(nameof(QPHONEMS_UploadEmmcUserParitionImageWithCDT), armprgFile, rawProgramFile, patchFile, imageFile, useTrustedMode, sleepTimeToDownloadMode, sleepTimeToGoCommand);
            errorCode = CheckDownloadFiles(armprgFile, rawProgramFile, patchFile, imageFile);
        }

        public void GetLastSoftwareDownloadErrorInfo(out string errorInfo)
        {
            errorInfo = lastSoftwareDownloadErrorInfo;
        }

        /// <summary>
        /// The stub checks only that the code is six bytes and stores nothing; the library sends
        /// the code to the phone.
        /// </summary>
        public void SendSPC(byte[] spc)
        {
            Take(nameof(SendSPC), Convert.ToHexString(spc));
            if (spc.Length != 6)
            {
                throw new Exception("The SPC must be six bytes");
            }
        }

        public void NV_SetTargetSupportMultiSIM(bool targetSupportMultiSim)
        {
            Keep(nameof(NV_SetTargetSupportMultiSIM), targetSupportMultiSim);
        }

        public void NV_SetCurrentSubscriptionIndex(int subscriptionIndex)
        {
            Keep(nameof(NV_SetCurrentSubscriptionIndex), subscriptionIndex);
        }

        // The per-item messages are the library's own setting, so they need no phone.
        public void EnableQcnNvItemCallBacks()
        {
            qcnNvItemCallBacks = true;
        }

        public void DisableQcnNvItemCallBacks()
        {
            qcnNvItemCallBacks = false;
        }

        void ReportNvItems(string action, SortedDictionary<uint, string> items)
        {
            if (!qcnNvItemCallBacks)
            {
                return;
            }
            foreach (var item in items)
            {
                Report(action, item.Key, item.Value);
            }
        }

        static SortedDictionary<uint, string> ReadQcn(string qcnFile)
        {
            var items = new SortedDictionary<uint, string>();
            foreach (string line in File.ReadAllLines(qcnFile).Where(line => line.Trim().Length > 0))
            {
                string[] parts = line.Trim().Split(' ', 2);
                items[uint.Parse(parts[0])] = parts.Length > 1 ? parts[1] : "";
            }
            return items;
        }

        void WriteQcn(string qcnFile, SortedDictionary<uint, string> items)
        {
            ReportNvItems("NV item to QCN", items);
            File.WriteAllLines(qcnFile, items.Select(item => item.Key + " " + item.Value));
        }

        public void NV_LoadNVDefinitionFile(string nvDefinitionFile, ref int nvItemCount, ref int errorCode)
        {
            Take(nameof(NV_LoadNVDefinitionFile), nvDefinitionFile);
            nvDefinition = File.ReadAllLines(nvDefinitionFile).Where(line => line.Trim().Length > 0).Select(line => uint.Parse(line.Trim())).ToList();
            nvItemCount = nvDefinition.Count;
            errorCode = 0;
        }

        public void NV_LoadNVsFromMobile(ref int nvItemCount, ref int errorCode)
        {
            Take(nameof(NV_LoadNVsFromMobile));
            loadedNvItems = new SortedDictionary<uint, string>();
            foreach (uint number in nvDefinition.Where(phoneNvItems.ContainsKey))
            {
                loadedNvItems[number] = phoneNvItems[number];
            }
            ReportNvItems("NV item from phone", loadedNvItems);
            nvItemCount = loadedNvItems.Count;
            errorCode = 0;
        }

        public void NV_WriteNVsToQCN(string qcnFile, ref int errorCode)
        {
            Take(nameof(NV_WriteNVsToQCN), qcnFile);
            WriteQcn(qcnFile, loadedNvItems);
            errorCode = 0;
        }

        public void LoadNVsFromQCN(string qcnFile, ref int nvItemCount, out int errorCode)
        {
            Take(nameof(LoadNVsFromQCN), qcnFile);
            loadedNvItems = ReadQcn(qcnFile);
            ReportNvItems("NV item from QCN", loadedNvItems);
            nvItemCount = loadedNvItems.Count;
            errorCode = 0;
        }

        public void NV_WriteNVsToMobile(ref int errorCode)
        {
            Take(nameof(NV_WriteNVsToMobile));
            ReportNvItems("NV item to phone", loadedNvItems);
            foreach (var item in loadedNvItems)
            {
                phoneNvItems[item.Key] = item.Value;
            }
            errorCode = 0;
        }

        public void BackupNVFromMobileToQCN(string qcnFile, ref int errorCode)
        {
            Take(nameof(BackupNVFromMobileToQCN), qcnFile);
            WriteQcn(qcnFile, phoneNvItems);
            errorCode = 0;
        }
    }
}
