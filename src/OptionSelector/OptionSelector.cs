/*
 * Revit command that gets a family instance from Utils.GetOrSelectCamera, reads its lens names and
 * shows Window1 inside a transaction group. Transactions committed while the dialog is open are
 * merged into one undo entry when it returns true, or rolled back when it returns false.
 */
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Pritatro.OptionSelector
{
    [Transaction(TransactionMode.Manual)]
    public class OptionSelector : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elementSet)
        {

            // General Revit objects
            //
            Document doc = commandData.Application.ActiveUIDocument.Document;
            UIDocument uidoc = commandData.Application.ActiveUIDocument;

            // Get selected fixture
            FamilyInstance famInst = Utils.GetOrSelectCamera(uidoc);
            // Without an instance there is nothing to edit, so the command ends before any
            // transaction group is opened.
            if (famInst == null)
            {
                return Result.Failed;
            }

            // TransactionGroup
            //   - Need to do rollbacks within this
            using (TransactionGroup transGroup = new TransactionGroup(doc, "Option Selector"))
            {
                transGroup.Start();

                // Get the names of the lenses
                List<string> lensNames = Utils.GetLensNames(famInst);

                // Show WPF
                Window1 wpf = new Window1(famInst, lensNames);
                // ShowDialog returns a nullable bool, and only an explicit false rolls back; any
                // other result falls through to Assimilate.
                if (wpf.ShowDialog() == false)
                {
                    transGroup.RollBack();
                    return Result.Failed;
                }

                // Assimilate merges the group's committed transactions into a single undo step
                // named "Option Selector".
                transGroup.Assimilate();

            }

            // Exit
            //
            return Result.Succeeded;
        }
    }
}
