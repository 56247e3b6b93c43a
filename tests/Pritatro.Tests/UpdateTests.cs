/*
 * Tests UpdateCommand and VersionCommand against the machine-wide registry key they read. The
 * constructor saves the key's Version and UpdateUrl values, and Dispose writes them back, or
 * deletes the key if it was absent. Utils.dllPath points at a new temp folder, so downloaded files
 * land there, and the unzip external event is created as at startup. Update runs the command and
 * then polls for the unzip handler's "Update:" line, since unpacking finishes after the command
 * returns.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using Xunit;

namespace Pritatro.Tests
{
    /// <summary>Runs with the registry key that VersionCommand reads, and puts it back as it was.</summary>
    public class RegistryTests : IDisposable
    {
        const string KeyPath = "SOFTWARE\\WOW6432Node\\Meldevan Technologies LLC\\Pritatro Revit Addin";
        /// <summary>
        /// Tells Dispose whether to delete the key or restore its values.
        /// </summary>
        readonly bool hadKey = Registry.LocalMachine.OpenSubKey(KeyPath) != null;
        readonly object oldVersion, oldUrl;
        readonly string folder = Path.Combine(Path.GetTempPath(), "pritatro-" + Guid.NewGuid().ToString("N"));
        readonly Document doc = Host.Open("camera.xml");

        public RegistryTests()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyPath))
            {
                // With no key the null-conditional gives null, which Restore treats as a value to
                // delete.
                oldVersion = key?.GetValue("Version");
                oldUrl = key?.GetValue("UpdateUrl");
            }
            Directory.CreateDirectory(folder);
            // Set as Ribbon.OnStartup sets them.
            Utils.dllPath = folder;
            Utils.unzipEvent = ExternalEvent.Create(new ExternalEventUnzip());
        }

        public void Dispose()
        {
            // A key the tests created is removed with everything under it.
            if (!hadKey)
                Registry.LocalMachine.DeleteSubKeyTree(KeyPath, false);
            else
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyPath))
                {
                    Restore(key, "Version", oldVersion);
                    Restore(key, "UpdateUrl", oldUrl);
                }
            Directory.Delete(folder, true);
        }

        static void Restore(RegistryKey key, string name, object value)
        {
            // Null stands for an absent value.
            if (value == null) key.DeleteValue(name, false); else key.SetValue(name, value);
        }

        static void SetValues(string version, string url)
        {
            // Starts from an empty key so no value from an earlier test leaks in; a null argument
            // leaves that value unset.
            Registry.LocalMachine.DeleteSubKeyTree(KeyPath, false);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyPath))
            {
                if (version != null) key.SetValue("Version", version);
                if (url != null) key.SetValue("UpdateUrl", url);
            }
        }

        /// <summary>Runs the Update command and waits for the unzip handler's dialog, which comes when the download ends.</summary>
        string Update(out Result result)
        {
            var output = new StringWriter();
            TextWriter old = Console.Out;
            // Synchronized because the unzip handler may write from another thread; Host.Run
            // restores this writer, so later output lands here.
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                result = Host.Run(new UpdateCommand(), doc, "", out string direct);
                // Polls for at most 200 × 50 ms = 10 s, only after success, and stops at the first
                // "Update:".
                for (int i = 0; i < 200 && result == Result.Succeeded && !output.ToString().Contains("Update:"); i++)
                    Thread.Sleep(50);
                // Joins what the command printed during Run with what the handler printed
                // afterwards.
                return direct + output;
            }
            finally
            {
                Console.SetOut(old);
            }
        }

        [Fact]
        public void UpdateUnpacksTheDownloadedPackageOverTheAddIn()
        {
            File.WriteAllText(Path.Combine(folder, "Pritatro.txt"), "old");
            // The package sits outside the add-in folder, so only unpacked files appear there.
            string zip = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                using (var w = new StreamWriter(archive.CreateEntry("Pritatro.txt").Open())) w.Write("new");
                // A nested entry checks that subfolders get created.
                using (var w = new StreamWriter(archive.CreateEntry("Avigilon/camera.rfa").Open())) w.Write("family");
            }
            // Only a file URI as the update location; Version is left unset.
            SetValues(null, new Uri(zip).AbsoluteUri);

            string output = Update(out Result result);
            File.Delete(zip);

            Assert.Equal(Result.Succeeded, result);
            // Two entries in the package, so two files reported written.
            Assert.Contains("wrote 2", output);
            Assert.Equal("new", File.ReadAllText(Path.Combine(folder, "Pritatro.txt")));
            Assert.Equal("family", File.ReadAllText(Path.Combine(folder, "Avigilon", "camera.rfa")));
        }

        [Fact]
        public void UpdateFailsWithoutALocationAndWritesNothingFromAMissingOne()
        {
            // With no UpdateUrl the command fails at once and its message starts the output.
            SetValues("1.2", null);
            string output = Update(out Result result);
            Assert.Equal(Result.Failed, result);
            Assert.StartsWith("Update:", output);

            // A location that doesn't exist still returns Succeeded, reports through "Update:" and
            // leaves the folder empty.
            SetValues("1.2", new Uri(Path.Combine(folder, "missing.zip")).AbsoluteUri);
            output = Update(out result);
            Assert.Equal(Result.Succeeded, result);
            Assert.Contains("Update:", output);
            Assert.Empty(Directory.GetFileSystemEntries(folder));
        }

        [Fact]
        public void VersionShowsTheRegistryVersionOrZero()
        {
            SetValues("2.5.1", null);
            Host.Run(new VersionCommand(), doc, "", out string output);
            Assert.Equal("Version: Version Number: 2.5.1", output.Trim());

            Registry.LocalMachine.DeleteSubKeyTree(KeyPath, false);
            Host.Run(new VersionCommand(), doc, "", out output);
            // With the key gone the version reads as 0.0.
            Assert.Equal("Version: Version Number: 0.0", output.Trim());
        }
    }
}
