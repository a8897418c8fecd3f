// Replacement for the outside meta build parser, which can't be had here. It reads a meta build's
// contents.xml and lists the folders that hold the build's files, with the rawprogram and patch
// names, as the flash step needs them.
namespace MetaBuildParser
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;

    public delegate void MetaBuildParserEventHandler(object sender, string information);

    public class MetaBuildParser
    {
        public event MetaBuildParserEventHandler OnMetaBuildParserEvent;

        XDocument content;
        string contentFolder;

        void Report(string information)
        {
            OnMetaBuildParserEvent?.Invoke(this, information);
        }

        public void LoadContentFile(string contentXml)
        {
            content = XDocument.Load(contentXml);
            contentFolder = Path.GetDirectoryName(Path.GetFullPath(contentXml));
            Report("Loaded the meta build content file " + contentXml);
        }

        // Each build's root folder (linux_root_path, else windows_root_path) is taken relative to the
        // contents.xml's folder; each file's folder is that root joined with its file_path.
        public void CreateSearchPathListForDownload(ref string rawProgramFilename, ref string patchFilename, ref List<string> searchPaths, ref ulong itemNumber)
        {
            string[] fileKinds = { "download_file", "partition_file", "partition_patch_file" };
            foreach (XElement build in content.Root.Elements("builds_flat").Elements("build"))
            {
                string root = ((string)build.Element("linux_root_path") ?? (string)build.Element("windows_root_path") ?? "").Trim();
                root = Path.Combine(contentFolder, root);
                foreach (XElement file in build.Elements().Where(element => fileKinds.Contains(element.Name.LocalName)))
                {
                    string fileName = ((string)file.Element("file_name") ?? "").Trim();
                    string folder = Path.GetFullPath(Path.Combine(root, ((string)file.Element("file_path") ?? "").Trim()));
                    if (!searchPaths.Contains(folder))
                    {
                        searchPaths.Add(folder);
                    }
                    if (file.Name == "partition_file")
                    {
                        rawProgramFilename = fileName;
                    }
                    else if (file.Name == "partition_patch_file")
                    {
                        patchFilename = fileName;
                    }
                    itemNumber++;
                    Report(string.Format("Build {0}: {1} {2} in {3}", (string)build.Element("name"), file.Name, fileName, folder));
                }
            }
        }
    }
}
