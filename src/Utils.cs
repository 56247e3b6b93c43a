using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace Pritatro
{
    /// <summary>
    /// Shared state set by Ribbon, and the camera helpers the commands and dialogs use.
    /// </summary>
    public static class Utils
    {
        public static ControlledApplication controlledApp;

        /// <summary>
        /// Folder of Pritatro.dll; the product folders, the library files and updates live here.
        /// </summary>
        public static string dllPath;

        public static ExternalEvent unzipEvent;

        /// <summary>
        /// Set while a camera view is being created so CameraViewUpdater leaves it alone; the idle
        /// handler clears it.
        /// </summary>
        public static bool CreatingNewView = false;

        private const string panParamName = "Pan Desired";
        private const string tiltParamName = "Tilt Desired";
        private const string rotParamName = "Rotation Desired";
        private const string showFovParamName = "Show FoV";

        public static double DegreesToRadians(double degrees)
        {
            return degrees * Math.PI / 180.0;
        }

        public static double RadiansToDegrees(double radians)
        {
            return radians * 180.0 / Math.PI;
        }

        /// <summary>
        /// Returns 0 for a missing or non-double parameter.
        /// </summary>
        public static double GetParamDouble(Element e, string name)
        {
            Parameter p = e.LookupParameter(name);
            if (p is null)
                return 0;
            if (p.StorageType != StorageType.Double)
                return 0;
            return p.AsDouble();
        }

        /// <summary>
        /// A camera can be looked through only when it stands at a point.
        /// </summary>
        public static bool IsCameraValid(FamilyInstance fi)
        {
            return fi != null && fi.Location is LocationPoint;
        }

        /// <summary>
        /// The one selected camera, else the camera the user picks; null when the pick is cancelled.
        /// </summary>
        public static FamilyInstance GetOrSelectCamera(UIDocument uidoc)
        {
            Document doc = uidoc.Document;
            List<FamilyInstance> selected = uidoc.Selection.GetElementIds()
                .Select(q => doc.GetElement(q))
                .Where(q => IsCamera(q))
                .Cast<FamilyInstance>()
                .ToList();
            if (selected.Count == 1)
            {
                return selected[0];
            }

            try
            {
                Reference reference = uidoc.Selection.PickObject(ObjectType.Element, new CameraSelectionFilter(), "Select a camera");
                return doc.GetElement(reference.ElementId) as FamilyInstance;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return null;
            }
        }

        private static bool IsCamera(Element e)
        {
            return e is FamilyInstance
                && e.Category != null
                && e.Category.Id.IntegerValue == (int)BuiltInCategory.OST_SecurityDevices;
        }

        private class CameraSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem)
            {
                return IsCamera(elem);
            }

            public bool AllowReference(Reference reference, XYZ position)
            {
                return false;
            }
        }

        /// <summary>
        /// Lens names from the camera's field of view sub-components: "FoV_2" gives "Lens 2", the
        /// name DetectionUtils.GetCameraFOV turns back into "FoV_2". A camera with only a plain
        /// "FoV" has no lenses and gives an empty list.
        /// </summary>
        public static List<string> GetLensNames(FamilyInstance fi)
        {
            const string marker = "FoV_";
            Document doc = fi.Document;
            List<string> lensNames = new List<string>();
            foreach (ElementId id in fi.GetSubComponentIds())
            {
                Element sub = doc.GetElement(id);
                if (sub == null)
                {
                    continue;
                }
                string name = sub.Name;
                int start = name.IndexOf(marker, StringComparison.Ordinal);
                if (start < 0)
                {
                    continue;
                }
                string lens = new string(name.Substring(start + marker.Length).TakeWhile(char.IsLetterOrDigit).ToArray());
                if (lens.Length > 0)
                {
                    lensNames.Add("Lens " + lens);
                }
            }
            return lensNames.Distinct().OrderBy(q => q).ToList();
        }

        /// <summary>
        /// Sets the camera's Yes/No parameter "Show FoV"; nothing happens when it is missing or
        /// read-only. Opens its own transaction when none is open.
        /// </summary>
        public static void SetFOV(FamilyInstance fi, bool show)
        {
            Parameter p = fi.LookupParameter(showFovParamName);
            if (p is null || p.IsReadOnly)
            {
                return;
            }
            Document doc = fi.Document;
            using (Transaction t = new Transaction(doc, "Show FoV"))
            {
                bool started = false;
                if (!doc.IsModifiable)
                {
                    t.Start();
                    started = true;
                }
                p.Set(show ? 1 : 0);
                if (started)
                {
                    t.Commit();
                }
            }
        }

        /// <summary>
        /// Points a perspective view through the camera: the eye at the camera point, turned by the
        /// lens's pan, tilt and rotation (radians). With tilt 0 it looks straight down with the
        /// camera's facing as up; with tilt 90° it looks along the facing. A null view makes a new
        /// perspective view. Opens its own transaction when none is open. Returns null when the
        /// camera is not valid.
        /// </summary>
        public static View3D MakeView(FamilyInstance fi, View3D view, DisplayStyle style, string lensName)
        {
            if (!IsCameraValid(fi))
            {
                return null;
            }
            Document doc = fi.Document;

            // "Lens 1" reads "Lens 1 Pan Desired"; no lens reads "Pan Desired".
            string prefix = string.IsNullOrEmpty(lensName) ? "" : lensName + " ";
            double pan = GetParamDouble(fi, prefix + panParamName);
            double tilt = GetParamDouble(fi, prefix + tiltParamName);
            double rotation = GetParamDouble(fi, prefix + rotParamName);

            XYZ eye = (fi.Location as LocationPoint).Point;
            XYZ h = Transform.CreateRotation(XYZ.BasisZ, pan).OfVector(fi.FacingOrientation);
            XYZ forward = h.Multiply(Math.Sin(tilt)).Add(XYZ.BasisZ.Negate().Multiply(Math.Cos(tilt)));
            XYZ up = h.Multiply(Math.Cos(tilt)).Add(XYZ.BasisZ.Multiply(Math.Sin(tilt)));

            // Turning about forward leaves forward as it is and rolls up around it.
            up = Transform.CreateRotation(forward, rotation).OfVector(up);

            using (Transaction t = new Transaction(doc, "Camera View"))
            {
                bool started = false;
                if (!doc.IsModifiable)
                {
                    t.Start();
                    started = true;
                }
                if (view == null)
                {
                    ViewFamilyType viewFamilyType = new FilteredElementCollector(doc)
                        .OfClass(typeof(ViewFamilyType))
                        .Cast<ViewFamilyType>()
                        .First(q => q.ViewFamily == ViewFamily.ThreeDimensional);
                    view = View3D.CreatePerspective(doc, viewFamilyType.Id);
                }
                view.SetOrientation(new ViewOrientation3D(eye, up, forward));
                view.DisplayStyle = style;
                if (started)
                {
                    t.Commit();
                }
            }
            return view;
        }
    }
}
