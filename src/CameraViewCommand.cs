using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Pritatro.CameraView;
using VCExtensibleStorageExtension.ElementExtensions;

namespace Pritatro
{
    /// <summary>
    /// Makes a perspective view through the chosen camera and lens, and opens it. The view
    /// remembers its camera and lens, so CameraViewUpdater follows the camera when it changes.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CameraViewCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elementSet)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;

            FamilyInstance camera = Utils.GetOrSelectCamera(uidoc);
            if (camera == null)
            {
                return Result.Failed;
            }

            WpfCameraView wpf = new WpfCameraView(camera.Name, Utils.GetLensNames(camera));
            if (wpf.ShowDialog() != true)
            {
                return Result.Cancelled;
            }

            // Keeps CameraViewUpdater off the view while it is made; the idle handler clears it.
            Utils.CreatingNewView = true;
            View3D v;
            using (Transaction t = new Transaction(doc, "Camera View"))
            {
                t.Start();
                v = Utils.MakeView(camera, null, wpf.GetDisplayStyle(), wpf.GetLensName());
                if (v == null)
                {
                    TaskDialog.Show("Error", "The camera has no point to look from.");
                    t.RollBack();
                    return Result.Failed;
                }
                v.Name = wpf.GetName();
                v.DetailLevel = wpf.GetDetailLevel();
                v.SetEntity(new CameraViewUtils.ViewEntity { cameraId = camera.Id.IntegerValue, lensName = wpf.GetLensName() });
                t.Commit();
            }

            uidoc.ActiveView = v;
            return Result.Succeeded;
        }
    }
}
