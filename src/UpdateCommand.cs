using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Pritatro
{
    /// <summary>
    /// Downloads the package named by the registry value UpdateUrl in the background; when the
    /// download ends, Utils.unzipEvent unpacks it (see ExternalEventUnzip).
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class UpdateCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elementSet)
        {
            // The same key VersionCommand reads.
            object location = null;
            Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\Meldevan Technologies LLC\\Pritatro Revit Addin");
            if (rk != null)
            {
                location = rk.GetValue("UpdateUrl");
                rk.Close();
            }
            if (location == null || !Uri.TryCreate(location.ToString(), UriKind.Absolute, out Uri uri))
            {
                TaskDialog.Show("Update", "The registry holds no update location (UpdateUrl).");
                return Result.Failed;
            }

            string packagePath = Path.Combine(Path.GetTempPath(), "PritatroUpdate.zip");
            if (File.Exists(packagePath))
            {
                File.Delete(packagePath);
            }
            ExternalEventUnzip.PackagePath = packagePath;

            WebClient client = new WebClient();
            client.DownloadFileCompleted += (object sender, AsyncCompletedEventArgs e) =>
            {
                client.Dispose();
                // A failed download leaves nothing for the unzip handler, which then reports it.
                if ((e.Error != null || e.Cancelled) && File.Exists(packagePath))
                {
                    File.Delete(packagePath);
                }
                if (Utils.unzipEvent != null)
                {
                    Utils.unzipEvent.Raise();
                }
            };
            client.DownloadFileAsync(uri, packagePath);

            return Result.Succeeded;
        }
    }
}
