/*
 * Tests that a dynamic updater turns a camera's tagged 3D view when the camera's "Pan Desired"
 * parameter changes, and that Utils.MakeView builds a perspective view from a camera's lens
 * angles. The constructor registers the updater with a trigger on camera family instances, and
 * Dispose unregisters it, so each test has exactly one registration. The static flags
 * Utils.CreatingNewView and CameraViewUtils.caseswitch outlive a test, so both are reset around
 * each one. Views are tagged with an extensible-storage entity holding a camera id, and the tests
 * expect only that camera's views to follow its pan.
 */
using System;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Pritatro.CameraView;
using VCExtensibleStorageExtension.ElementExtensions;
using Xunit;

namespace Pritatro.Tests
{
    public class CameraViewTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own freshly opened
        /// model.
        /// </summary>
        readonly Document doc = Host.Open("camera.xml");
        readonly CameraViewUpdater updater = new CameraViewUpdater(new ControlledApplication().ActiveAddInId);

        public CameraViewTests()
        {
            // Registered and triggered as Ribbon.OnStartup does it.
            UpdaterRegistry.RegisterUpdater(updater, true);
            // Only family instances in the security-device category fire the updater, so a pan
            // change on a camera triggers it.
            ElementFilter filter = new LogicalAndFilter(new ElementCategoryFilter(BuiltInCategory.OST_SecurityDevices), new ElementClassFilter(typeof(FamilyInstance)));
            UpdaterRegistry.AddTrigger(updater.GetUpdaterId(), filter, Element.GetChangeTypeAny());
            Utils.CreatingNewView = false;
            CameraViewUtils.caseswitch = 1;
        }

        public void Dispose()
        {
            // Unregistering lets the next test's instance register the updater again.
            UpdaterRegistry.UnregisterUpdater(updater.GetUpdaterId());
            Utils.CreatingNewView = false;
        }

        /// <summary>
        /// Ids 200 and 210 are the cameras in camera.xml.
        /// </summary>
        FamilyInstance Camera(int id) => (FamilyInstance)doc.GetElement(new ElementId(id));

        /// <summary>A view of the camera tagged as CameraViewCommand tags it.</summary>
        View3D TaggedView(int cameraId)
        {
            using (var t = new Transaction(doc, "Camera View"))
            {
                t.Start();
                View3D v = Utils.MakeView(Camera(cameraId), null, DisplayStyle.Shading, null);
                // This tag carries the camera id that ties the view to camera 200 or 210.
                v.SetEntity(new CameraViewUtils.ViewEntity { cameraId = cameraId });
                t.Commit();
                return v;
            }
        }

        void SetPan(int cameraId, double pan)
        {
            using (var t = new Transaction(doc, "Pan"))
            {
                t.Start();
                // The updater runs as this transaction commits, so the view has already turned
                // when SetPan returns.
                Camera(cameraId).LookupParameter("Pan Desired").Set(pan);
                t.Commit();
            }
        }

        static void AssertAlmost(XYZ expected, XYZ actual) => Assert.True(expected.IsAlmostEqualTo(actual), expected + " != " + actual);

        [Fact]
        public void ChangingTheCameraPanTurnsItsView()
        {
            View3D view = TaggedView(200);
            // At pan 0 the view faces +Y, tilted 0.5 rad off straight down: (0, sin 0.5, -cos
            // 0.5).
            AssertAlmost(new XYZ(0, Math.Sin(0.5), -Math.Cos(0.5)), view.GetOrientation().ForwardDirection);

            SetPan(200, Math.PI / 2);

            // Pan π/2 turns +Y to -X and keeps the tilt, giving (-sin 0.5, 0, -cos 0.5); the
            // display style survives the update.
            AssertAlmost(new XYZ(-Math.Sin(0.5), 0, -Math.Cos(0.5)), view.GetOrientation().ForwardDirection);
            Assert.Equal(DisplayStyle.Shading, view.DisplayStyle);
        }

        [Fact]
        public void UpdaterLeavesOtherCamerasViewsAndViewsBeingCreatedAlone()
        {
            View3D other = TaggedView(210);
            SetPan(200, Math.PI / 2);
            // Camera 210's view keeps its own +X heading although camera 200 was panned.
            AssertAlmost(new XYZ(Math.Sin(0.5), 0, -Math.Cos(0.5)), other.GetOrientation().ForwardDirection);

            View3D own = TaggedView(200);
            CameraViewUtils.caseswitch = 1;
            Utils.CreatingNewView = true;
            SetPan(200, 0);
            // With CreatingNewView set, the pan back to 0 is ignored and the view keeps the -X
            // heading it was built with.
            AssertAlmost(new XYZ(-Math.Sin(0.5), 0, -Math.Cos(0.5)), own.GetOrientation().ForwardDirection);
        }

        [Fact]
        public void MakeViewReadsTheLensAnglesAndMakesAPerspectiveView()
        {
            // Lens 1: pan 90° turns facing +Y to -X, tilt 90° looks along it, rotation 90° rolls up from +Z to +Y.
            View3D view = Utils.MakeView(Camera(200), null, DisplayStyle.HLR, "Lens 1");

            Assert.True(view.IsPerspective);
            ViewOrientation3D o = view.GetOrientation();
            AssertAlmost(new XYZ(10, 5, 9), o.EyePosition);
            AssertAlmost(new XYZ(-1, 0, 0), o.ForwardDirection);
            AssertAlmost(new XYZ(0, 1, 0), o.UpDirection);
        }
    }
}
