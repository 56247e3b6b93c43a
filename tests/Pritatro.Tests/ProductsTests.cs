/*
 * Tests the maker commands, which load a family file from a subfolder of Utils.dllPath and place
 * it. Each test points dllPath at a new temp folder, and Dispose restores the old path and deletes
 * the folder. RunAnswering plays the user at the file dialog. A WinForms timer, ticking on the
 * message loop that the modal dialog pumps, finds the open form, fills in the file name and clicks
 * Open, or clicks Cancel when no name is given. A deadline closes any dialog still open so that a
 * test fails instead of hanging.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace Pritatro.Tests
{
    /// <summary>The maker buttons' commands, with a folder standing for Pritatro.dll's as Ribbon.OnStartup sets Utils.dllPath.</summary>
    public class ProductsTests : IDisposable
    {
        /// <summary>
        /// Saved here so Dispose can put back the path that other tests rely on.
        /// </summary>
        readonly string oldDllPath = Utils.dllPath;
        /// <summary>
        /// The GUID name keeps runs from sharing or clobbering a folder.
        /// </summary>
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pritatro-" + Guid.NewGuid().ToString("N"))).FullName;

        public ProductsTests() => Utils.dllPath = dir;

        public void Dispose()
        {
            Utils.dllPath = oldDllPath;
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Walks the control tree depth first, yielding each control before its children, so nested
        /// combo boxes and buttons are found.
        /// </summary>
        static IEnumerable<Control> All(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

        /// <summary>Host.Run, with a user answering the file dialog: types fileName (in the folder it opens on) and clicks Open, or clicks Cancel when it is null.</summary>
        static Result RunAnswering(IExternalCommand command, Document doc, string fileName, string input, out string output)
        {
            bool answered = false;
            // Twenty seconds for the dialog to appear and be answered.
            DateTime deadline = DateTime.Now.AddSeconds(20);
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                // The most recently opened form is taken to be the file dialog.
                Form form = Application.OpenForms.Cast<Form>().LastOrDefault();
                if (form == null)
                    return;
                if (DateTime.Now > deadline)
                    form.Close(); // still open: fail rather than hang
                if (answered || DateTime.Now > deadline)
                    return;
                // Set before acting so that later ticks never answer the same dialog twice.
                answered = true;
                List<Control> controls = All(form).ToList();
                if (fileName != null)
                    controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = fileName;
                Button button = controls.OfType<Button>().First(c => c.Text == (fileName != null ? "Open" : "Cancel"));
                // Clicked after this tick: a message box it may raise would otherwise stop the ticks.
                form.BeginInvoke(new Action(() => button.PerformClick()));
            };
            try
            {
                // Started before Run because Run blocks until the command finishes, dialog
                // included.
                timer.Start();
                return Host.Run(command, doc, input, out output);
            }
            finally
            {
                // Disposing stops the ticks so they can't act on dialogs from a later test.
                timer.Dispose();
            }
        }

        [Fact]
        public void AvigilonPlacesTheChosenFamilyAtThePointGiven()
        {
            // An empty .rfa is enough for the dialog to find and return it.
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "Avigilon")).FullName, "H5A Bullet.rfa"), "");
            Document doc = Host.Open("empty.xml");

            // The input line answers the point prompt: x 3, y 4, z 9.
            Assert.Equal(Result.Succeeded, RunAnswering(new ProductsAviglon(), doc, "H5A Bullet.rfa", "3 4 9\n", out string output));

            Assert.Equal("", output);
            var placed = Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>());
            Assert.Equal("H5A Bullet", placed.Symbol.Name);
            Assert.True(((LocationPoint)placed.Location).Point.IsAlmostEqualTo(new XYZ(3, 4, 9)));
        }

        [Fact]
        public void AMissingMakerFolderFailsAndCancellingLoadsNothing()
        {
            Directory.CreateDirectory(Path.Combine(dir, "Avigilon"));
            Document doc = Host.Open("empty.xml");

            // No Pelco folder exists, so the command fails and prints the path it looked for; the
            // null name would cancel any dialog.
            Assert.Equal(Result.Failed, RunAnswering(new ProductsPelco(), doc, null, "", out string output));
            Assert.Equal("Error: Could not find the folder " + Path.Combine(dir, "Pelco"), output.Trim());

            // The folder exists but Cancel is clicked, so the command reports Cancelled and no
            // Family gets loaded.
            Assert.Equal(Result.Cancelled, RunAnswering(new ProductsAviglon(), doc, null, "", out output));
            Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(Family)));
        }
    }
}
