/*
 * Hands one camera to DetectionUtils.run as a one-item list: the single selected camera, else the
 * one the user picks. A cancelled pick returns Failed, not Cancelled, and nothing runs.
 */
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Pritatro
{
    /// <summary>
    /// Draws the coverage of one camera in the active view.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class DetectionSingle : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elementSet)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;

            FamilyInstance camera = Utils.GetOrSelectCamera(uidoc);
            if (camera == null)
            {
                return Result.Failed;
            }

            // Succeeded is returned whatever run does.
            DetectionUtils.run(new List<FamilyInstance> { camera });
            return Result.Succeeded;
        }
    }
}
