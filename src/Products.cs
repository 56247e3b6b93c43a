/*
 * Lets the user pick a family file from a maker's folder beside Pritatro.dll and place instances
 * of it. Each maker command only passes its folder name to Products. Execute checks that the
 * folder exists, opens a file dialog there and hands the chosen path to Place. Place loads or
 * reuses the family and activates its first type in one transaction. It starts the placement
 * prompt only after committing, since that prompt needs the document free of an open transaction.
 */
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Winform = System.Windows.Forms;

namespace Pritatro
{
    [Transaction(TransactionMode.Manual)]
    public class ProductsAviglon : Products
    {
        /// <summary>
        /// This string names the folder under Utils.dllPath, so it must match the folder on disk.
        /// </summary>
        public ProductsAviglon() : base("Avigilon")
        {
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class ProductsPelco : Products
    {
        public ProductsPelco() : base("Pelco")
        {
        }
    }

    /// <summary>
    /// Placement of a maker's camera family, chosen from the maker's folder beside Pritatro.dll.
    /// </summary>
    public abstract class Products : IExternalCommand
    {
        private readonly string maker;

        protected Products(string maker)
        {
            this.maker = maker;
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elementSet)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;

            string folder = Path.Combine(Utils.dllPath, maker);
            if (!Directory.Exists(folder))
            {
                TaskDialog.Show("Error", "Could not find the folder " + folder);
                return Result.Failed;
            }

            string familyPath;
            using (Winform.OpenFileDialog dialog = new Winform.OpenFileDialog())
            {
                dialog.Filter = "Revit families (*.rfa)|*.rfa";
                dialog.InitialDirectory = folder;
                if (dialog.ShowDialog() != Winform.DialogResult.OK)
                {
                    // Closing the dialog leaves the model untouched and reports Cancelled.
                    return Result.Cancelled;
                }
                familyPath = dialog.FileName;
            }

            return Place(uidoc, familyPath);
        }

        /// <summary>
        /// Loads the family file, or reuses the loaded family of the same name, activates its first
        /// type and lets the user place instances of it until Esc.
        /// </summary>
        private static Result Place(UIDocument uidoc, string familyPath)
        {
            Document doc = uidoc.Document;
            FamilySymbol symbol;
            using (Transaction t = new Transaction(doc, "Load Family"))
            {
                t.Start();
                if (!doc.LoadFamily(familyPath, out Family family))
                {
                    // False when a family of this name is loaded already.
                    string name = Path.GetFileNameWithoutExtension(familyPath);
                    // The lookup is by file name, so it finds the loaded family only when the
                    // family's name equals the file name; otherwise family stays null and the load
                    // is rolled back below.
                    family = new FilteredElementCollector(doc)
                        .OfClass(typeof(Family))
                        .Cast<Family>()
                        .FirstOrDefault(q => q.Name == name);
                }
                if (family == null)
                {
                    TaskDialog.Show("Error", "Could not load the family " + familyPath);
                    t.RollBack();
                    return Result.Failed;
                }
                // First throws when the family has no types. An inactive type must be activated
                // before its instances can be placed, and activating it changes the document, so
                // it happens inside this transaction.
                symbol = family.GetFamilySymbolIds().Select(q => doc.GetElement(q)).OfType<FamilySymbol>().First();
                if (!symbol.IsActive)
                {
                    symbol.Activate();
                }
                t.Commit();
            }

            try
            {
                uidoc.PromptForFamilyInstancePlacement(symbol);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Esc ends the placement; the instances placed so far stay.
            }
            // The result is Succeeded even when Esc came before any instance was placed.
            return Result.Succeeded;
        }
    }
}
