using System;
using System.IO;
using QC.QTMDotNetKernelInterface;
using Xunit;

// The class shares static state (global variables, the named mutex, standard output).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SwDownload.Tests
{
    // Joins SwDownloadTest as the host does: the global variables, a temporary image folder, the COM
    // port and a connection. The debug window (standard output) is captured.
    public abstract class HostFixture : IDisposable
    {
        readonly TextWriter console = Console.Out;
        readonly StringWriter window = new StringWriter();
        protected readonly string folder = Directory.CreateTempSubdirectory("swdl").FullName;
        protected readonly SwDownloadTest test = new SwDownloadTest { iPortNumber = 3 };

        protected HostFixture()
        {
            Console.SetOut(window);
            GlobalVariable.SetGlobalVariable("BINARY_IMAGE_FOLDER_PATH", folder);
            GlobalVariable.SetGlobalVariable("SN", "");
            GlobalVariable.SetGlobalVariable("DUT_INDEX", "");
            Assert.True(test.ConnectToPhone_Simple());
        }

        protected string Window => window.ToString();

        protected string InFolder(string name, string text = "data")
        {
            string path = Path.Combine(folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public void Dispose()
        {
            Console.SetOut(console);
            Directory.Delete(folder, true);
        }
    }
}
