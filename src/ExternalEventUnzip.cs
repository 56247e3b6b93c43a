using System;
using System.IO;
using System.IO.Compression;
using Autodesk.Revit.UI;

namespace Pritatro
{
    /// <summary>
    /// Raised through Utils.unzipEvent when UpdateCommand's download ends. Unpacks the package at
    /// PackagePath into Utils.dllPath, overwriting, and reports how many files it wrote.
    /// </summary>
    public class ExternalEventUnzip : IExternalEventHandler
    {
        /// <summary>
        /// Where UpdateCommand downloads the package to. A failed download leaves no file there,
        /// which this handler reports. The package is deleted once it has been unpacked.
        /// </summary>
        public static string PackagePath;

        public void Execute(UIApplication app)
        {
            if (!File.Exists(PackagePath))
            {
                TaskDialog.Show("Update", "The update could not be downloaded: there is no package at " + PackagePath);
                return;
            }
            int count = 0;
            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(PackagePath))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        string target = Path.Combine(Utils.dllPath, entry.FullName);
                        // Folder entries have no name.
                        if (entry.Name == "")
                        {
                            Directory.CreateDirectory(target);
                            continue;
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        entry.ExtractToFile(target, true);
                        count++;
                    }
                }
            }
            catch (Exception e)
            {
                TaskDialog.Show("Update", "The update could not be unpacked after " + count + " file(s): " + e.Message);
                return;
            }

            File.Delete(PackagePath);
            TaskDialog.Show("Update", "The update wrote " + count + " file(s) to " + Utils.dllPath + ". Restart Revit to use it.");
        }

        public string GetName()
        {
            return "Pritatro Update";
        }
    }
}
