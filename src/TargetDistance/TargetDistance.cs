/*
 * Runs the Target Distance command: it gets a camera, chooses which length parameter to edit, and
 * opens a dialog that writes that parameter as the user edits it. The chosen name is left in the
 * static Utils.paramName, which the dialog reads, so it must be set before the dialog is built.
 * All edits made while the dialog is open sit in one transaction group, which either becomes a
 * single undo step or is rolled back.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.ApplicationServices;

namespace Pritatro.TargetDistance
{
    [Transaction(TransactionMode.Manual)]
    public static class Utils
    {
        /// <summary>
        /// Set by Execute before the dialog opens, to one of the two length parameter names below.
        /// </summary>
        public static string paramName;
        public static readonly string paramName_TARGET_DISTANCE = "Target Distance";
        public static readonly string paramName_FIELD_OF_VIEW = "Field of View";
        public static readonly string paramName_PIXEL_PER_FOOT = "Pixel Per Foot";
    }

    [Transaction(TransactionMode.Manual)]
    public class TargetDistance : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elementSet)
        {
            // Get Document and UI Document
            Document doc = commandData.Application.ActiveUIDocument.Document;
            UIDocument uidoc = commandData.Application.ActiveUIDocument;

            // Get all the Application
            Autodesk.Revit.ApplicationServices.Application app = commandData.Application.Application;

            // Get Camera
            FamilyInstance camera = Pritatro.Utils.GetOrSelectCamera(uidoc);
            if (camera == null) return Result.Failed;

            // Chech Parameters
            if (camera.LookupParameter(Utils.paramName_TARGET_DISTANCE) == null)
            {
                if (camera.LookupParameter(Utils.paramName_FIELD_OF_VIEW) == null)
                {
                    TaskDialog.Show("Error", "Paramters do not exist: " + Utils.paramName_TARGET_DISTANCE + ", " + Utils.paramName_FIELD_OF_VIEW);
                    return Result.Failed;
                }
                Utils.paramName = Utils.paramName_FIELD_OF_VIEW;
            }
            else
            {
                Utils.paramName = Utils.paramName_TARGET_DISTANCE;
            }

            if (camera.LookupParameter(Utils.paramName_PIXEL_PER_FOOT) == null)
            {
                TaskDialog.Show("Error", "Paramter does not exist: " + Utils.paramName_PIXEL_PER_FOOT);
                return Result.Failed;
            }
            // The dialog commits its own transactions as values change. OK merges them into one
            // undo entry through Assimilate, while Cancel or closing the window rolls them all
            // back.
            using (TransactionGroup tg = new TransactionGroup(doc))
            {
                tg.Start();

                // Call Dialog
                WpfTargetDistance mf = new WpfTargetDistance(camera);
                if (!mf.ShowDialog().Value)
                {
                    // Close Transaction
                    tg.RollBack();
                    return Result.Failed;
                }

                tg.Assimilate();
            }

            return Result.Succeeded;
        }
    }
}
